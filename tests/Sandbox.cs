/*
 * Sandbox gives each test its own temporary folder tree and a copy of the shipped settings file.
 * That copy is rewritten to use local depot and workspace folders, absolute local paths, the
 * test's mail port and a known password. MailServer runs an SMTP server on a free loopback port
 * and collects its printed output, which tests then search for whole mails. WaitUntil polls a
 * condition every 100 ms for up to 60 seconds, then asserts it, so a missed expectation fails with
 * "timed out" instead of hanging. MailServer uses WaitUntil both for its startup and for mail
 * waits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace LipsyncBuilder.Tests
{
  /// <summary>
  /// A test's own depot and workspace folders, and the shipped settings file pointed at them.
  /// </summary>
  public class Sandbox
  {
    /// <summary>
    /// Tests check that this value shows up in no mail.
    /// </summary>
    public const string Password = "pw-never-mailed";

    /// <summary>
    /// The depot folder is created only by Put or PutQuietWatchFolder; until then the asset manager
    /// treats the depot as unreachable.
    /// </summary>
    public Sandbox(int smtpPort, int refreshFrequency, string settingsFolder = null)
    {
      Root = NewFolder();
      Depot = Path.Combine(Root, "depot");
      Workspace = Path.Combine(Root, "workspace");
      // Only the elements set below are changed; every other setting stays as shipped.
      XElement settings = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lipsync_builder_settings.xml"));
      settings.SetElementValue("P4Port", Depot);
      settings.SetElementValue("P4Workspace", Workspace);
      settings.SetElementValue("P4Password", Password);
      settings.SetElementValue("ProcessedPath", Path.Combine(Root, "processed"));
      settings.SetElementValue("WavesFolderLocalPath", Path.Combine(Workspace, "audio", "waves"));
      settings.SetElementValue("LogfilePath", Path.Combine(Root, "visemebuilder.log"));
      settings.SetElementValue("SmtpPort", smtpPort);
      settings.SetElementValue("RefreshFrequency", refreshFrequency);
      // settingsFolder lets a test place the file next to a copied executable.
      SettingsPath = Path.Combine(settingsFolder ?? Root, "lipsync_builder_settings.xml");
      Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
      settings.Save(SettingsPath);
    }

    public string Root { get; private set; }

    /// <summary>
    /// Makes an empty temporary folder.
    /// </summary>
    public static string NewFolder()
    {
      // A GUID in "N" form gives each test a folder of its own.
      return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lipsync-builder-tests", Guid.NewGuid().ToString("N"))).FullName;
    }

    public string Depot { get; private set; }

    public string Workspace { get; private set; }

    public string SettingsPath { get; private set; }

    /// <summary>
    /// Writes a file into the depot folder, by its path below //depot.
    /// </summary>
    public void Put(string depotPath, string content)
    {
      string path = Path.Combine(Depot, depotPath);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, content);
    }

    /// <summary>
    /// Makes the depot's watch folder and project settings, so that the lipsync pass finds nothing
    /// to do.
    /// </summary>
    public void PutQuietWatchFolder()
    {
      Directory.CreateDirectory(Path.Combine(Depot, "lipsync", "watch"));
      Put("lipsync/project_settings.xml", "<ProjectSettings />");
    }

    public static void WaitUntil(Func<bool> condition)
    {
      Stopwatch stopwatch = Stopwatch.StartNew();

      // The final call checks the condition once more, so a condition met just at the deadline
      // still passes.
      while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(60))
      {
        Thread.Sleep(100);
      }

      Assert.True(condition(), "timed out");
    }
  }

  /// <summary>
  /// Debian's aiosmtpd on a free loopback port, printing every mail it gets.
  /// </summary>
  public sealed class MailServer : IDisposable
  {
    /// <summary>
    /// The printing handler frames each mail between this line and an end line.
    /// </summary>
    private const string Separator = "---------- MESSAGE FOLLOWS ----------";
    private readonly StringBuilder output = new StringBuilder();
    private readonly Process process;

    public MailServer()
    {
      // Port 0 makes the system pick a free port; the listener is stopped so the SMTP server can
      // bind it.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      Port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      // -u keeps Python's output unbuffered, so each mail's lines arrive as they are printed.
      process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + Port)
      {
        UseShellExecute = false,
        RedirectStandardOutput = true
      });
      // Output arrives on another thread, so the buffer is locked here and in Mails.
      process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
      process.BeginOutputReadLine();
      // Waiting until the port accepts connections means the service's first mail isn't refused.
      Sandbox.WaitUntil(() => CanConnect());
    }

    public int Port { get; private set; }

    /// <summary>
    /// Waits for a mail that holds the text, and returns it whole.
    /// </summary>
    public string WaitForMail(string text)
    {
      string mail = null;
      // mail is set inside the condition, so the value returned is the one from its last
      // successful check.
      Sandbox.WaitUntil(() => null != (mail = Mails().FirstOrDefault(m => m.Contains(text))));
      return mail;
    }

    public string[] Mails()
    {
      lock (output)
      {
        // Skip(1) drops the text before the first separator. Requiring the end line leaves out a
        // mail that is still being printed.
        return output.ToString().Split(new[] { Separator }, StringSplitOptions.None).Skip(1)
          .Where(m => m.Contains("------------ END MESSAGE ------------")).ToArray();
      }
    }

    public void Dispose()
    {
      process.Kill();
    }

    private bool CanConnect()
    {
      try
      {
        new TcpClient("127.0.0.1", Port).Close();
        return true;
      }
      catch (SocketException)
      {
        return false;
      }
    }
  }
}

/*
 * Tests run the service against a Sandbox of local depot and workspace folders and a MailServer
 * that captures its mail, then wait on depot files or mails. Most tests start the service in this
 * process through Run, which starts background threads and returns, so those threads keep running
 * after the test ends. One test starts it as a separate hosted process instead. Waits go through
 * Sandbox.WaitUntil; the one fixed pause checks that nothing changes while another user holds a
 * lock. A refresh frequency of 60000 ms gives a one-minute pause between passes, so a second pass
 * doesn't start during the waits that follow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Rockstar.AssetManager;
using Rockstar.AssetManager.Interfaces;
using Xunit;

namespace LipsyncBuilder.Tests
{
  public class LipsyncBuilderTests
  {
    /// <summary>
    /// The first two tests expect this text in the mail sent when the depot can't be read.
    /// </summary>
    private const string RestartNotice = "** The service may require restarting **";

    [Fact]
    public void RunMailsEachPassThatCannotReachTheDepot()
    {
      using (MailServer mailServer = new MailServer())
      {
        // The Sandbox never creates its depot folder, so GetLatest returns false for both passes,
        // just as for a server that can't be reached.
        Sandbox sandbox = new Sandbox(mailServer.Port, 60000);

        new LipsyncBuilderService(new Settings(sandbox.SettingsPath)).Run();

        // One mail is expected for each pass: the watch folder and the pending folder.
        foreach (string depotPath in new[] { "//depot/lipsync/watch", "//depot/lipsync/pending" })
        {
          string mail = mailServer.WaitForMail("Failed to get latest data: " + depotPath);
          Assert.Contains(RestartNotice, mail);
        }
      }
    }

    [Fact]
    public void ServiceHostReadsTheSettingsNextToTheExecutable()
    {
      using (MailServer mailServer = new MailServer())
      {
        string folder = Sandbox.NewFolder();
        // The settings go into a fresh folder next to the copied executable rather than into the
        // sandbox root. The working directory is that root, which holds no settings file, so the
        // host can only find them next to the executable.
        Sandbox sandbox = new Sandbox(mailServer.Port, 60000, folder);
        foreach (string file in new[] { "LipsyncBuilder.exe", "Rockstar.AssetManager.dll" })
        {
          File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
        }

        // The -l option puts mono-service's lock file in the test's own folder.
        ProcessStartInfo startInfo = new ProcessStartInfo("mono-service",
          "--debug -l:" + Path.Combine(folder, "service.lock") + " " + Path.Combine(folder, "LipsyncBuilder.exe"))
        {
          UseShellExecute = false,
          WorkingDirectory = sandbox.Root
        };
        using (Process service = Process.Start(startInfo))
        {
          try
          {
            Assert.Contains(RestartNotice, mailServer.WaitForMail("Failed to get latest data: //depot/lipsync/watch"));
          }
          finally
          {
            // Killing the host in finally keeps a failed assertion from leaving it running.
            service.Kill();
          }
        }
      }
    }

    [Fact]
    public void MainEndsWhenTheSettingsFileIsMissing()
    {
      // The current directory becomes an empty folder, so the settings file can't be found there.
      string folder = Sandbox.NewFolder();
      string currentDirectory = Environment.CurrentDirectory;
      TextWriter console = Console.Out;
      StringWriter output = new StringWriter();
      try
      {
        Environment.CurrentDirectory = folder;
        // Console output is captured and restored in finally, since both it and the current
        // directory are process-wide.
        Console.SetOut(output);
        Program.Main(new[] { "-CommandLine" });
      }
      finally
      {
        Console.SetOut(console);
        Environment.CurrentDirectory = currentDirectory;
      }

      Assert.Contains("Failed to find settings file: lipsync_builder_settings.xml", output.ToString());
      Assert.Contains("Failed to initialize the settings", output.ToString());
      Assert.DoesNotContain("Running in command line mode", output.ToString());
    }

    [Fact]
    public void LipsyncPassBuildsEachBankOnceAndMovesTheListsOn()
    {
      using (MailServer mailServer = new MailServer())
      {
        Sandbox sandbox = new Sandbox(mailServer.Port, 60000);
        sandbox.Put("lipsync/project_settings.xml", "<ProjectSettings />");
        // Five lines go in. PACK\BANK1 is in both lists, PACK\MISSING has no waves folder, and
        // PACK\EMPTY has a folder but no .wav, so the viseme builder tool exits with 1 for the
        // last two.
        sandbox.Put("lipsync/watch/first.txt", "PACK\\BANK1\r\nPACK\\BANK2\r\n");
        sandbox.Put("lipsync/watch/second.txt", "PACK\\BANK1\r\nPACK\\MISSING\r\nPACK\\EMPTY\r\n");
        sandbox.Put("audio/waves/PACK/BANK1/one.wav", "RIFF");
        sandbox.Put("audio/waves/PACK/BANK2/two.wav", "RIFF");
        sandbox.Put("audio/waves/PACK/EMPTY/notes.txt", "no waves yet");
        string tool = Path.Combine(sandbox.Workspace, "tools", "VisemeBuilder", "VisemeBuilder.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(tool));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VisemeBuilder.exe"), tool);

        new LipsyncBuilderService(new Settings(sandbox.SettingsPath)).Run();

        string pending = Path.Combine(sandbox.Depot, "lipsync", "pending");
        Sandbox.WaitUntil(() => Directory.Exists(pending) && 2 == Directory.GetFiles(pending).Length);
        Assert.Empty(Directory.GetFiles(Path.Combine(sandbox.Depot, "lipsync", "watch")));
        // The four expected lines are the five read in with the repeated PACK\BANK1 counted once.
        string[] lines = Directory.GetFiles(pending).SelectMany(File.ReadAllLines).ToArray();
        Assert.Single(lines, "PACK\\BANK1");
        Assert.Equal(4, lines.Length);
        Assert.True(File.Exists(Path.Combine(sandbox.Root, "processed", "first.txt")));
        Assert.True(File.Exists(Path.Combine(sandbox.Root, "processed", "second.txt")));
        // The tool logs only a folder that has .wav files, so two lines show that each good bank
        // ran exactly once.
        string[] log = File.ReadAllLines(Path.Combine(sandbox.Root, "visemebuilder.log"));
        Assert.Equal(new[] { "PACK/BANK1: 1 wave(s)", "PACK/BANK2: 1 wave(s)" }, log.OrderBy(l => l));

        // The failure mail is expected to quote the tool's command line with the password masked.
        string mail = mailServer.WaitForMail("Failed to generate lipsync data after 3 attempt(s): PACK\\EMPTY");
        Assert.Contains("-assetpassword ****", mail);
        Assert.DoesNotContain(Sandbox.Password, string.Concat(mailServer.Mails()));
      }
    }

    [Fact]
    public void BankPassWaitsForAnotherUsersLockThenTagsEachBankPerPlatform()
    {
      using (MailServer mailServer = new MailServer())
      {
        // A 200 ms refresh lets the bank pass try again often while the lock is held.
        Sandbox sandbox = new Sandbox(mailServer.Port, 200);
        sandbox.PutQuietWatchFolder();
        string list = "PACK\\BANK1\r\nPACK\\BANK2\r\nPACK\\NOPE\r\n";
        sandbox.Put("lipsync/pending/list.txt", list);
        // The built pack holds OLD, BANK1 and BANK2, but no NOPE, so a mail is expected for
        // PACK\NOPE.
        string builtPack = "<Pack name=\"PACK\"><Bank name=\"OLD\" /><Bank name=\"BANK1\"><Wave name=\"W1\" /></Bank><Bank name=\"BANK2\" /></Pack>";
        sandbox.Put("audio/built_waves/PC/PACK_pack_file.xml", builtPack);
        sandbox.Put("audio/built_waves/PS5/PACK_pack_file.xml", builtPack);
        string pendingWaves = "<PendingWaves><Pack name=\"PACK\"><Bank name=\"OLD\"><Tag name=\"rebuild\" operation=\"add\" /></Bank></Pack></PendingWaves>";
        sandbox.Put("audio/pending_waves/PC/PACK.xml", pendingWaves);
        // PS5 gets a pending folder but no PACK.xml, so the pass must make one. That file's three
        // banks give the 2 that are checked later.
        Directory.CreateDirectory(Path.Combine(sandbox.Depot, "audio", "pending_waves", "PS5"));
        // A second asset manager shares the depot folder under another user. Its checkout writes
        // the lock file that the service's own manager then reads as locked, but not by itself.
        IAssetManager otherUser = new FolderAssetManager(sandbox.Depot, Path.Combine(sandbox.Root, "other"), "other_user", "//depot");
        IChangeList otherChangeList = otherUser.CreateChangeList("holding the pending waves");
        Assert.NotNull(otherChangeList.CheckoutAsset("//depot/audio/pending_waves/PC/PACK.xml"));

        new LipsyncBuilderService(new Settings(sandbox.SettingsPath)).Run();

        // The pause lasts about ten refresh periods, and the list, the PC file and the missing PS5
        // file must all stay as they were.
        Thread.Sleep(2000);
        string depotList = Path.Combine(sandbox.Depot, "lipsync", "pending", "list.txt");
        Assert.Equal(list, File.ReadAllText(depotList));
        Assert.Equal(pendingWaves, File.ReadAllText(Path.Combine(sandbox.Depot, "audio", "pending_waves", "PC", "PACK.xml")));
        Assert.False(File.Exists(Path.Combine(sandbox.Depot, "audio", "pending_waves", "PS5", "PACK.xml")));

        // Reverting unlocks the file, which lets the bank pass proceed.
        otherChangeList.Revert(false);

        // The list's removal from the depot marks the end of the pass.
        Sandbox.WaitUntil(() => !File.Exists(depotList));
        foreach (string platform in new[] { "PC", "PS5" })
        {
          XElement pack = XElement.Load(Path.Combine(sandbox.Depot, "audio", "pending_waves", platform, "PACK.xml")).Element("Pack");
          foreach (string bank in new[] { "BANK1", "BANK2" })
          {
            XElement tag = pack.Elements("Bank").Single(b => bank == (string)b.Attribute("name")).Element("Tag");
            Assert.Equal("rebuild", (string)tag.Attribute("name"));
            Assert.Equal("add", (string)tag.Attribute("operation"));
          }
          Assert.Equal("PC" == platform ? 3 : 2, pack.Elements("Bank").Count());
        }
        mailServer.WaitForMail("Failed to find element to mark for rebuild: PACK\\NOPE");
      }
    }
  }
}

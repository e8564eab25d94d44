/*
 * Runs the viseme builder executable once with a given argument string and working folder, and
 * reports success as a zero exit code. Standard output is echoed to the console. Standard error is
 * echoed and also kept in Errors, along with a line naming the exit code when it is non-zero.
 * Errors is never cleared, so a second Invoke on one instance appends to the first's text.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace LipsyncBuilder
{
  public class VisemeBuilderInvoker
  {
    private readonly string visemeBuilderLocalPath;
    private readonly string visemeBuilderWorkingLocalPath;
    private string args;

    public StringBuilder Errors
    {
      get { return errors; }
    }

    public string Args
    {
      get { return args; }
      private set { args = value; }
    } 

    private StringBuilder errors = new StringBuilder();

    public VisemeBuilderInvoker(string visemeBuilderLocalPath, string visemeBuilderWorkingLocalPath, string args)
    {
      this.visemeBuilderLocalPath = visemeBuilderLocalPath;
      this.visemeBuilderWorkingLocalPath = visemeBuilderWorkingLocalPath;
      Args = args;
    }

    public bool Invoke()
    {
      ProcessStartInfo processInfo = new ProcessStartInfo(visemeBuilderLocalPath, args)
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = visemeBuilderWorkingLocalPath,
        RedirectStandardError = true,
        RedirectStandardOutput = true
      };

      Process lipsyncProcess = new Process();
      lipsyncProcess.StartInfo = processInfo;

      lipsyncProcess.OutputDataReceived += lipsyncProcess_OutputDataReceived;
      lipsyncProcess.ErrorDataReceived += lipsyncProcess_ErrorDataReceived;

      lipsyncProcess.Start();
      lipsyncProcess.EnableRaisingEvents = true;
      // Trick for getting stdout and stderr asynchronously to mitigate race conditions in the reading of it
      // For some documentation see http://msdn.microsoft.com/en-us/library/system.diagnostics.processstartinfo.redirectstandardoutput.aspx
      lipsyncProcess.BeginOutputReadLine();
      lipsyncProcess.BeginErrorReadLine();
      // The parameterless wait blocks until the tool exits and the asynchronous readers reach the
      // end of both streams.
      lipsyncProcess.WaitForExit();

      if (lipsyncProcess.ExitCode != 0)
      {
        // The value after -assetpassword is replaced with asterisks before the arguments go into
        // the error text; null args stays null.
        string maskedArgs = null == args ? args : Regex.Replace(args, @"-assetpassword\s+\S+", "-assetpassword ****", RegexOptions.IgnoreCase);
        errors.AppendLine(String.Format("{0} failed with exit code {1}. Args were {2}", visemeBuilderLocalPath,
          lipsyncProcess.ExitCode, maskedArgs));
      }

      // The exit code is read before Dispose releases the process.
      bool exitedWithZero = lipsyncProcess.ExitCode == 0;
      lipsyncProcess.Dispose();
      return exitedWithZero;
    }

    void lipsyncProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
      // Null Data marks the end of the stream.
      if (null == e.Data)
      {
        return;
      }

      // Lines are trimmed before being echoed and kept.
      string line = e.Data.Trim();
      Console.WriteLine(line);
      errors.AppendLine(line);
    }

    void lipsyncProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
      if (null == e.Data)
      {
        return;
      }

      Console.WriteLine(e.Data);
    }
  }
}

/*
 * Polls a watched depot folder of bank-list text files, runs an external viseme tool on each
 * listed bank to generate lipsync data, and then moves each list file into the pending bank build
 * folder. Each pass of Run syncs the watch folder, removes lines repeated across all list files,
 * and deletes files left empty. It then syncs the project settings once and, for each file, drops
 * banks whose waves folder cannot be synced, copies the file to the processed folder, runs the
 * tool per bank with retries and moves the file. Errors collect in a StringBuilder that is reset
 * each pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Rockstar.AssetManager.Interfaces;

namespace LipsyncBuilder
{
  public class LipsyncBuilder
  {
    private readonly Settings settings;
    private readonly IAssetManager assetManager;
    /// <summary>
    /// These local paths are resolved once, in the constructor, from depot paths in settings.
    /// </summary>
    private readonly string watchLocalPath;
    private readonly string pendingBankBuildPath;
    private readonly string projectSettingsLocalPath;
    private readonly string moduleExeLocalPath;
    /// <summary>
    /// Error lines for the current pass; Run replaces it at the start of each pass and
    /// ProcessPendingFiles emails it after each file.
    /// </summary>
    private StringBuilder errors;
    private bool isRunning;

    public LipsyncBuilder(Settings settings, IAssetManager assetManager)
    {
      this.settings = settings;
      this.assetManager = assetManager;
      this.watchLocalPath = this.assetManager.GetLocalPath(this.settings.WatchDepotPath);
      this.pendingBankBuildPath = this.assetManager.GetLocalPath(this.settings.PendingBankBuildPath);
      this.projectSettingsLocalPath = this.assetManager.GetLocalPath(this.settings.ProjectSettingsDepotPath);
      this.moduleExeLocalPath = this.assetManager.GetLocalPath(this.settings.ModuleExeDepotPath);
    }

    public void Run()
    {
      while (true)
      {
        if (!isRunning)
        {
          try
          {
            isRunning = true;
            errors = new StringBuilder();

            if (!CheckForPendingFiles())
            {
              throw new Exception("Failed to check for pending files");
            }

            // Cleanup runs first, so banks repeated across list files are built only once and
            // emptied files are deleted before processing.
            CleanupPendingFiles();
            
            ProcessPendingFiles();

            isRunning = false;
          }
          catch(Exception ex)
          {
            // The message carries the stack trace and the inner exception's message; the finally
            // block clears isRunning, and the loop tries again after the sleep.
            Utils.EmailErrors(settings, errors);
            string body = "** The service may require restarting **";
            body = body + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine;
            body = body + ex.StackTrace + Environment.NewLine;
            if (null != ex.InnerException) {
              body = body + "Inner exception: " + Environment.NewLine;
              body = body + ex.InnerException.Message + Environment.NewLine;
            }
            Utils.SendEmail(settings, body);
          }
          finally
          {
            isRunning = false;
          }
        }

        Thread.Sleep(settings.RefreshFrequency);
      }
    }

    private bool CheckForPendingFiles()
    {
      if (!assetManager.GetLatest(settings.WatchDepotPath, false))
      {
        throw new Exception("Failed to get latest data: " + settings.WatchDepotPath);
      }
      return true;
    }

    /// <summary>
    /// Removes duplicate lines from the pending file(s).
    /// 
    /// Remove pending file(s) if all lines in the file are dupes.
    /// </summary>
    private void CleanupPendingFiles()
    {
      IChangeList changeList = assetManager.CreateChangeList("[Lipsync Builder] Removing pending lipsync regen duplicate lines");
      // bankPaths spans every file in the pass, so a line already seen in any file read earlier,
      // compared upper-cased, counts as a duplicate. If a.txt lists x\y and b.txt lists X\Y,
      // whichever file is read first keeps the bank.
      HashSet<string> bankPaths = new HashSet<string>();
      List<string> pendingFilesToDelete = new List<string>();

      foreach (string fileName in Directory.GetFiles(watchLocalPath, "*.txt"))
      {
        StreamReader reader = new StreamReader(fileName);
        List<string> paths = new List<string>();
        bool anyDuplicates = false;

        string path;
        while (null != (path = reader.ReadLine()))
        {
          path = path.Trim();
          
          if (string.IsNullOrEmpty(path))
          {
            continue;
          }

          string upperBankPath = path.ToUpper();

          if (bankPaths.Contains(upperBankPath))
          {
            anyDuplicates = true;
            continue;
          }

          // Kept lines are stored upper-cased, so a rewritten file ends up all in capitals; a file
          // with no duplicates is not rewritten and keeps its case.
          paths.Add(upperBankPath);
          bankPaths.Add(upperBankPath);
        }

        reader.Close();

        if (paths.Any())
        {
          if (anyDuplicates)
          {
            // The file is checked out before StreamWriter overwrites it, so the rewrite lands in
            // this change list.
            changeList.CheckoutAsset(fileName);

            using (StreamWriter writer = new StreamWriter(fileName))
            {
              foreach (string newPath in paths)
              {
                writer.WriteLine(newPath);
              }
            }
          }
        }
        else
        {
          // A file whose lines were all blank or duplicates, or an empty file, is deleted in a
          // second change list.
          pendingFilesToDelete.Add(fileName);
        }
      }
      
      // Reverting unchanged files leaves only rewritten ones; if none remain, the change list is
      // deleted rather than submitted.
      changeList.RevertUnchanged();
      
      if (changeList.Assets.Any())
      {
        changeList.Submit();
      }
      else
      {
        changeList.Delete();
      }

      if (pendingFilesToDelete.Any())
      {
        IChangeList deleteChangeList = assetManager.CreateChangeList("[Lipsync Builder] Removing pending lipsync regen duplicate files");
        
        foreach (string fileName in pendingFilesToDelete)
        {
          deleteChangeList.MarkAssetForDelete(fileName);
        }

        deleteChangeList.RevertUnchanged();
        deleteChangeList.Submit();
      }
    }

    private void ProcessPendingFiles()
    {
      if (!assetManager.GetLatest(settings.ProjectSettingsDepotPath, false))
      {
        throw new Exception("Failed to get latest project settings: " + settings.ProjectSettingsDepotPath);
      }

      if (!Directory.Exists(watchLocalPath))
      {
        throw new Exception("Failed to find local watch path: " + watchLocalPath);
      }

      // ProcessedPath is used as given in settings, not resolved through the asset manager.
      if (!Directory.Exists(settings.ProcessedPath))
      {
        Directory.CreateDirectory(settings.ProcessedPath);
      }

      foreach (string fileName in Directory.GetFiles(watchLocalPath, "*.txt"))
      {
        ISet<string> banksToProcess = new HashSet<string>();
        StreamReader reader = new StreamReader(fileName);

        string path;
        while (null != (path = reader.ReadLine()))
        {
          path = path.Trim();

          if (string.IsNullOrEmpty(path))
          {
            continue;
          }

          banksToProcess.Add(path);
        }

        reader.Close();
        
        // Banks whose waves folder is not in the depot are dropped; the file is still copied and
        // moved below even when no bank remains.
        banksToProcess = RemoveInvalidBanks(banksToProcess);
        
        string processedFileName = Path.GetFileName(fileName);
        string processedFilePath = Path.Combine(settings.ProcessedPath, processedFileName);

        if (File.Exists(processedFilePath))
        {
          // NOTE: Set file back to read/write in case it is set to readonly (Perforce does this)
          new FileInfo(processedFilePath).IsReadOnly = false;
        }
        
        // A copy of every list file is kept in ProcessedPath, overwriting an earlier copy with the
        // same name.
        File.Copy(fileName, processedFilePath, true);

        // NOTE: Set file back to read/write in case it is set to readonly (Perforce does this)
        new FileInfo(processedFilePath).IsReadOnly = false;
        
        if (banksToProcess.Any())
        {
          if (!GenerateLipsyncData(banksToProcess))
          {
            errors.AppendLine("Failed to generate lipsync data for bank(s): " + string.Join(", ", banksToProcess));
          }
        }
        
        // The file moves on even when generation failed for some banks; those failures are only
        // reported in the email.
        if (!MoveProcessedFile(fileName))
        {
          errors.AppendLine("Failed to move processed file: " + fileName);
        }

        Utils.EmailErrors(settings, errors);
      }
    }

    /// <summary>
    /// Syncs each bank's waves folder and keeps the bank only if that folder then exists locally.
    /// An exception whose message contains no such file(s) means the path is not in the depot, so
    /// the bank is skipped with a note; any other exception is logged and rethrown, ending the
    /// pass.
    /// </summary>
    private ISet<string> RemoveInvalidBanks(IEnumerable<string> banksToProcess)
    {
      ISet<string> validBanks = new HashSet<string>();

      foreach (string bank in banksToProcess)
      {
        // The trailing separator makes the sync treat the bank as a folder.
        string wavesFolderBankLocalPath = Path.Combine(settings.WavesFolderLocalPath, bank.Replace('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        
        try
        {
          assetManager.GetLatest(wavesFolderBankLocalPath, true);

          if (!Directory.Exists(wavesFolderBankLocalPath))
          {
            continue;
          }
        }
        catch (Exception ex)
        {
          if (!ex.Message.ToLower().Contains("no such file(s)"))
          {
            errors.AppendLine("Failed to check for invalid banks: " + ex.Message);
            throw ex;
          }

          errors.AppendLine("bank path not found in P4 - skipping bank path: " + wavesFolderBankLocalPath);
          continue;
        }
        
        validBanks.Add(bank);
      }
      
      return validBanks;
    }

    /// <summary>
    /// Builds one argument string per bank and runs the viseme tool, retrying failed runs. Returns
    /// true whatever happens; a bank that never succeeds adds a line to errors plus the captured
    /// error output of its last attempt.
    /// </summary>
    private bool GenerateLipsyncData(IEnumerable<string> banksToProcess)
    {
      foreach (string bankToProcess in banksToProcess)
      {
        List<string> argsList = new List<string>
        {
          string.Format("-assetserver {0}", Quote(settings.P4Port)),
          string.Format("-assetproject {0}", Quote(settings.P4Workspace)),
          string.Format("-assetusername {0}", Quote(settings.P4User)),
          string.Format("-assetpassword {0}", Quote(settings.P4Password)),
          string.Format("-depotroot {0}", Quote(settings.P4DepotRoot)),
          string.Format("-projectsettings {0}", Quote(projectSettingsLocalPath)),
          string.Format("-wavesfolder {0}", Quote(settings.WavesFolderLocalPath)),
          string.Format("-moduleexepath {0}", Quote(moduleExeLocalPath)),
          string.Format("-facefxexepath {0}", Quote(settings.FaceFxExeLocalPath)),
          string.Format("-speechfolder {0}", Quote(bankToProcess.Replace('\\', Path.DirectorySeparatorChar)))
        };

        if (!string.IsNullOrEmpty(settings.LogfilePath))
          argsList.Add("-logfile " + Quote(settings.LogfilePath));

        string args = string.Join(" ", argsList);

        // Both tool paths are resolved again for every bank.
        string visemeBuilderLocalPath = assetManager.GetLocalPath(settings.VisemeBuilderDepotPath);
        string visemeBuilderWorkingLocalPath = assetManager.GetLocalPath(settings.VisemeBuilderWorkingDepotPath);
        int attempts = 0;
        bool runSuccessful = false;
        VisemeBuilderInvoker visemeBuilder = null;

        // The first run plus up to MaxRetryAttempts retries: with MaxRetryAttempts = 2 the tool
        // runs at most three times, and after three failures attempts is 3 in the message.
        while (attempts <= settings.MaxRetryAttempts && !runSuccessful)
        {
          // A fresh invoker for each attempt starts with empty error text, so only the last
          // attempt's output is reported.
          visemeBuilder = new VisemeBuilderInvoker(visemeBuilderLocalPath, visemeBuilderWorkingLocalPath, args);
          runSuccessful = visemeBuilder.Invoke();
          attempts++;
        }

        if (!runSuccessful)
        {
          errors.AppendLine(string.Format("Failed to generate lipsync data after {0} attempt(s): {1}",
            attempts, bankToProcess));
          errors.Append(visemeBuilder.Errors.ToString());
        }
      }
      
      return true;
    }

    /// <summary>
    /// Puts an argument value in double quotes, so that a value with spaces reaches the tool as one
    /// argument. A quote in the value, and backslashes before it or at the end, are escaped.
    /// </summary>
    private static string Quote(string value)
    {
      // Example: a"b becomes "a\"b", and C:\dir\ becomes "C:\dir\\" because trailing backslashes
      // are doubled before the closing quote; null becomes "".
      string escaped = Regex.Replace(value ?? string.Empty, "(\\\\*)\"", "$1$1\\\"");
      return "\"" + Regex.Replace(escaped, "(\\\\+)$", "$1$1") + "\"";
    }

    /// <summary>
    /// Checks out the list file and moves it, under the same name, into the pending bank build
    /// folder in one change list. Returns true whatever happens; failures are only appended to
    /// errors.
    /// </summary>
    private bool MoveProcessedFile(string file)
    {
      IChangeList changeList = assetManager.CreateChangeList("[Lipsync Builder] Moving processed bank list file");

      try
      {
        var checkedOutAsset = changeList.CheckoutAsset(file);
        string fileName = Path.GetFileName(file);
        string newFile = Path.Combine(pendingBankBuildPath, fileName);

        if (!changeList.MoveAsset(checkedOutAsset, newFile))
        {
          errors.AppendLine("Failed to move asset: " + file);
        }
      }
      catch (Exception ex)
      {
        errors.AppendLine(string.Format("Failed to move asset: {0} - {1}", file, ex.Message));
      }

      // If the checkout or the move left nothing in the change list, it is deleted instead of
      // submitted.
      if (changeList.Assets.Any())
      {
        if(!changeList.Submit())
        {
          errors.AppendLine("Failed to submit change list with pending file move(s)");
        }
      }
      else
      {
        changeList.Delete();
      }

      return true;
    }
  }
}

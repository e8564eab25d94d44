/*
 * Polls a depot folder of bank-list text files and, for each file, marks the listed banks for
 * rebuild by writing rebuild tags into per-platform pending-waves XML files, then deletes the list
 * file. Each pass of Run syncs the bank-list folder and each platform's pending and built waves
 * folders, then reads every .txt file. A file's lines are grouped by their first path segment (the
 * pack), and each remaining segment is looked up in that platform's built pack file to find the
 * bank element. The element's ancestor chain is merged into the pending-waves document, one change
 * list per pack and platform. Errors collect in a shared StringBuilder that is reset each pass and
 * emailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Rockstar.AssetManager.Infrastructure.Data;
using Rockstar.AssetManager.Interfaces;

namespace LipsyncBuilder
{
  public class BankBuilder
  {
    private readonly Settings settings;
    private readonly IAssetManager assetManager;
    /// <summary>
    /// Local folder holding the bank-list .txt files, resolved once by InitPaths from a depot path.
    /// </summary>
    private string pendingBankBuildPath;
    /// <summary>
    /// Local pending-waves and built-waves folders keyed by each name in settings.Platforms; every
    /// pass indexes these, so InitPaths must fill them before Run.
    /// </summary>
    private IDictionary<string, string> pendingWavesPaths;
    private IDictionary<string, string> builtWavesPaths;
    /// <summary>
    /// Error lines for the current pass; Run replaces it at the start of each pass, and it is
    /// emailed at the end of ProcessPendingFiles or in Run's catch.
    /// </summary>
    private StringBuilder errors;
    /// <summary>
    /// Set at the start of a pass and cleared after it succeeds or fails, so the body of Run only
    /// starts when no pass is marked as running.
    /// </summary>
    private bool isRunning;

    public BankBuilder(Settings settings, IAssetManager assetManager)
    {
      this.settings = settings;
      this.assetManager = assetManager;
      InitPaths();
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

            // CheckForPendingFiles throws when the bank-list folder cannot be synced and returns
            // false when a platform folder cannot; both cases end in the catch below.
            if (!CheckForPendingFiles())
            {
              throw new Exception("Failed to check for pending files");
            }

            ProcessPendingFiles();

            isRunning = false;
          }
          catch (Exception ex)
          {
            // Errors gathered before the failure are emailed first, then a second message carries
            // the exception text; the loop continues and tries again after the sleep.
            Utils.EmailErrors(settings, errors);
            string body = ex.Message + Environment.NewLine + Environment.NewLine + "** The service may require restarting **";
            Utils.SendEmail(settings, body);
            isRunning = false;
          }
        }

        // The pause comes after every pass, whether it succeeded or failed, with
        // settings.RefreshFrequency as the delay given to Thread.Sleep.
        Thread.Sleep(settings.RefreshFrequency);
      }
    }

    private void InitPaths()
    {
      pendingBankBuildPath = assetManager.GetLocalPath(settings.PendingBankBuildPath);
      pendingWavesPaths = new Dictionary<string, string>();
      builtWavesPaths = new Dictionary<string, string>();

      foreach (string platform in settings.Platforms)
      {
        // The pattern is the literal text {platform}, matched regardless of case, so {Platform} or
        // {PLATFORM} in the depot path is also replaced by the platform name. Dictionary.Add
        // throws if settings.Platforms names the same platform twice.
        string newPendingWavesDepotPath = Regex.Replace(settings.PendingWavesDepotPath, "{platform}", platform, RegexOptions.IgnoreCase);
        pendingWavesPaths.Add(platform, assetManager.GetLocalPath(newPendingWavesDepotPath));
        string newBuiltWavesDepotPath = Regex.Replace(settings.BuiltWavesDepotPath, "{platform}", platform, RegexOptions.IgnoreCase);
        builtWavesPaths.Add(platform, assetManager.GetLocalPath(newBuiltWavesDepotPath));
      }
    }

    private bool CheckForPendingFiles()
    {
      // This sync uses the depot path from settings, while the platform syncs below pass the local
      // paths stored by InitPaths.
      if (!assetManager.GetLatest(settings.PendingBankBuildPath, false))
      {
        throw new Exception("Failed to get latest data: " + settings.PendingBankBuildPath);
      }

      foreach (string platform in settings.Platforms)
      {
        if (!assetManager.GetLatest(pendingWavesPaths[platform], false))
        {
          return false;
        }

        if (!assetManager.GetLatest(builtWavesPaths[platform], false))
        {
          return false;
        }
      }

      return true;
    }

    private void ProcessPendingFiles()
    {
      // Each .txt file is one batch. Repeated lines within a file collapse in the HashSet,
      // comparing case-sensitively, and blank lines are skipped. A file with no paths is neither
      // processed nor deleted, so it stays for every later pass.
      foreach (string fileName in Directory.GetFiles(pendingBankBuildPath, "*.txt"))
      {
        HashSet<string> bankPaths = new HashSet<string>();
        StreamReader reader = new StreamReader(fileName);

        string path;
        while (null != (path = reader.ReadLine()))
        {
          path = path.Trim();
          if (string.IsNullOrEmpty(path))
          {
            continue;
          }

          bankPaths.Add(path);
        }

        reader.Close();

        if (bankPaths.Any())
        {
          // After a false result the file stays in place and is tried again next pass; the list
          // file is deleted only inside the helper, after every change list is submitted.
          if (!MarkBanksForRebuildHelper(fileName, bankPaths))
          {
            errors.AppendLine("Failed to mark bank(s) for rebuild: " + string.Join(", ", bankPaths));
          }
        }
      }

      // Errors from all files of the pass go out together at the end.
      Utils.EmailErrors(settings, errors);
    }

    /// <summary>
    /// Adds tags to the pending waves files for each platform to mark a bank for rebuilding
    /// </summary>
    /// <param name="pendingFilePath"></param>
    /// <param name="bankPaths"></param>
    /// <returns></returns>
    private bool MarkBanksForRebuildHelper(string pendingFilePath, IEnumerable<string> bankPaths)
    {
      // Groups bank paths by pack: the first backslash-separated segment, upper-cased. For
      // example, abc\bank1 and ABC\bank2 both land under the key ABC.
      Dictionary<string, IList<string>> packMapping = new Dictionary<string, IList<string>>();

      foreach (string bankPath in bankPaths)
      {
        string[] splitPath = bankPath.Split('\\');
        string packName = splitPath[0].ToUpper();

        if (!packMapping.ContainsKey(packName))
        {
          packMapping[packName] = new List<string>();
        }

        packMapping[packName].Add(bankPath);
      }

      // The first pass only checks locks. If any existing pending-waves file, for any pack on any
      // platform, is locked by someone else, nothing changes and true is returned; the list file
      // is not deleted, so a later pass retries it.
      bool isAnyFileLockedByOther = false;

      foreach (KeyValuePair<string, IList<string>> kvp in packMapping)
      {
        if (isAnyFileLockedByOther)
        {
          break;
        }

        string packName = kvp.Key;

        foreach (string platform in settings.Platforms)
        {
          string packPath = Path.Combine(pendingWavesPaths[platform], packName + ".xml");

          // A pack with no pending-waves file yet cannot be locked, so it is skipped here and
          // marked for add in the second pass.
          if (!assetManager.ExistsAsAsset(packPath, false))
          {
            continue;
          }

          FileStatus fileStatus = assetManager.GetFileStatus(packPath);

          if (fileStatus.IsLocked && !fileStatus.IsLockedByMe)
          {
            isAnyFileLockedByOther = true;
            break;
          }
        }
      }

      if (isAnyFileLockedByOther)
      {
        return true;
      }

      // Second pass: one change list per pack and platform. The first failure reverts that change
      // list and returns false, while change lists already submitted for earlier packs or
      // platforms stay submitted.
      foreach (KeyValuePair<string, IList<string>> kvp in packMapping)
      {
        string packName = kvp.Key;
        IList<string> paths = kvp.Value;

        foreach (string platform in settings.Platforms)
        {
          IChangeList changeList = assetManager.CreateChangeList("Wave Rebuild of " + packName + " pack [" + platform + "]");

          bool marked = false;

          try
          {
            // An exception from marking is logged and handled like a false result.
            marked = MarkBanksForRebuildHelper(changeList, platform, packName, paths);
          }
          catch (Exception ex)
          {
            errors.AppendLine(ex.Message);
          }

          if (!marked)
          {
            errors.AppendLine("Failed to mark banks for rebuild: " + packName);
            changeList.Revert(true);
            return false;
          }

          // Files that were checked out but left unchanged are reverted, so a change list with no
          // real edits is deleted instead of submitted.
          changeList.RevertUnchanged();

          if (changeList.Assets.Any())
          {
            if (!changeList.Submit())
            {
              errors.AppendLine("Failed to submit change list: " + changeList.NumberAsString);
              return false;
            }
          }
          else
          {
            changeList.Delete();
          }
        }
      }

      // Reached only after every pack and platform has been submitted; an earlier return leaves
      // the list file to be processed again.
      if (!DeleteProcessedFile(pendingFilePath))
      {
        errors.AppendLine("Failed to delete processed file: " + pendingFilePath);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Finds each listed bank in the platform's built pack file and records the matches in the
    /// pending-waves file, checking that file out or marking it for add first. Returns false when
    /// the pack file is missing, checkout fails or writing fails; paths not found in the pack file
    /// are only logged.
    /// </summary>
    private bool MarkBanksForRebuildHelper(IChangeList changeList, string platform, string packName, IEnumerable<string> paths)
    {
      string pendingWavesFilePath = Path.Combine(pendingWavesPaths[platform], packName + ".xml");
      string packFilePath = Path.Combine(builtWavesPaths[platform], packName + "_pack_file.xml");

      if (!File.Exists(packFilePath))
      {
        errors.AppendLine("Failed to find built waves file: " + packFilePath);
        return false;
      }

      XDocument packFileDoc = XDocument.Load(packFilePath);
      List<XElement> elemsToAdd = new List<XElement>();

      foreach (string path in paths)
      {
        // Segment 0 is the pack and chose the file, so the walk starts at index 1 under the root.
        // For abc\vo\bank1 it looks for a root child named VO, then a child of that named BANK1,
        // comparing name attributes upper-cased.
        string[] splitPath = path.Split('\\');
        XElement parentElem = packFileDoc.Root;

        for (int i = 1; i < splitPath.Length; i++)
        {
          string upperName = splitPath[i].ToUpper();
          parentElem = parentElem.Elements().FirstOrDefault(e => e.Attribute("name").Value.ToUpper() == upperName);

          if (null == parentElem)
          {
            errors.AppendLine("Failed to find element to mark for rebuild: " + path);
            break;
          }
        }

        // A path with only the pack segment never enters the loop, so parentElem stays at the root
        // and the root element itself is added.
        if (null != parentElem)
        {
          elemsToAdd.Add(parentElem);
        }
      }

      // When no bank matched, nothing is checked out or written, and the pending-waves file stays
      // untouched.
      if (elemsToAdd.Any())
      {
        if (assetManager.ExistsAsAsset(pendingWavesFilePath, false))
        {
          try
          {
            var asset = changeList.CheckoutAsset(pendingWavesFilePath);

            if (null == asset)
            {
              errors.AppendLine("Failed to check out and lock pending waves file: " + pendingWavesFilePath);
              return false;
            }
          }
          catch (Exception ex)
          {
            errors.AppendLine(ex.Message);
            return false;
          }
        }
        else
        {
          // The file is marked for add here and created on disk by WritePendingWaves below.
          changeList.MarkAssetForAdd(pendingWavesFilePath);
        }

        if (!WritePendingWaves(elemsToAdd, pendingWavesFilePath))
        {
          errors.AppendLine("Failed to write pending wave changes to file: " + pendingWavesFilePath);
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Merges each bank element and its ancestor chain from the built pack file into the
    /// pending-waves document. Matching nodes are reused; missing ones are created with their
    /// attributes but no children, and a newly created Bank gets a rebuild tag with operation add.
    /// Returns true after saving; load or save errors surface as exceptions.
    /// </summary>
    private bool WritePendingWaves(IEnumerable<XElement> bankElems, string pendingWavesPath)
    {
      XDocument doc = new XDocument();

      if (File.Exists(pendingWavesPath))
      {
        doc = XDocument.Load(pendingWavesPath);
      }
      else
      {
        var docRoot = new XElement("PendingWaves");
        doc.Add(docRoot);
      }

      foreach (XElement bankElem in bankElems)
      {
        // The chain runs from the topmost ancestor down to the bank; ancestors named PendingWaves
        // are left out, so the copy hangs directly under the pending-waves root.
        List<XElement> chainElems = new List<XElement> { bankElem };

        for (XElement parent = bankElem.Parent; null != parent; parent = parent.Parent)
        {
          if (parent.Name.LocalName != "PendingWaves")
          {
            chainElems.Insert(0, parent);
          }
        }

        XElement docParent = doc.Root;

        foreach (XElement chainElem in chainElems)
        {
          XElement pendingWavesElem = FindExistingElement(docParent, chainElem);

          // An existing node, one marked "remove" too, is left as it is, and the walk goes on below
          // it.
          if (null == pendingWavesElem)
          {
            // The copy constructor brings name, attributes and children; the children are stripped
            // so only the nodes on the chain are added.
            pendingWavesElem = new XElement(chainElem);
            pendingWavesElem.RemoveNodes();

            bool isBank = false;

            if (pendingWavesElem.Name.LocalName == "Bank")
            {
              isBank = true;

              XElement markForRebuildTag = new XElement("Tag");
              markForRebuildTag.SetAttributeValue("name", "rebuild");
              markForRebuildTag.SetAttributeValue("operation", "add");
              pendingWavesElem.Add(markForRebuildTag);
            }

            docParent.Add(pendingWavesElem);

            // The walk stops at the first newly created Bank. A Bank already present in the file
            // gets no second tag, and if an ancestor is itself a Bank, deeper nodes are not added.
            if (isBank)
            {
              break;
            }
          }

          docParent = pendingWavesElem;
        }
      }

      doc.Save(pendingWavesPath);
      return true;
    }

    /// <summary>
    /// Returns the first child of parentElem with the same local name and either the same name
    /// attribute, compared case-sensitively, or no name attribute on both; null when none matches.
    /// </summary>
    private XElement FindExistingElement(XElement parentElem, XElement elem)
    {
      foreach (XElement pendingWavesElem in parentElem.Elements())
      {
        if (pendingWavesElem.Name.LocalName != elem.Name.LocalName)
        {
          continue;
        }

        XAttribute pendingWavesNameAttr = pendingWavesElem.Attribute("name");
        XAttribute elemNameAttr = elem.Attribute("name");

        if (null == pendingWavesNameAttr && null == elemNameAttr)
        {
          return pendingWavesElem;
        }

        if (null == pendingWavesNameAttr || null == elemNameAttr)
        {
          continue;
        }

        string pendingWavesName = pendingWavesNameAttr.Value;
        string elemName = elemNameAttr.Value;

        if (pendingWavesName == elemName)
        {
          return pendingWavesElem;
        }
      }

      return null;
    }

    /// <summary>
    /// Submits deletion of the list file in its own change list. Returns true in every case; a
    /// failure to mark or submit is only appended to errors.
    /// </summary>
    private bool DeleteProcessedFile(string file)
    {
      IChangeList changeList = assetManager.CreateChangeList("[Lipsync Bank Builder] Removing processed bank list file");

      try
      {
        IAsset asset = changeList.MarkAssetForDelete(file);

        if (null == asset)
        {
          errors.AppendLine("Failed to mark asset for delete: " + file);
        }
      }
      catch (Exception ex)
      {
        errors.AppendLine(string.Format("Failed to mark asset for delete: {0} - {1}", file, ex.Message));
      }
      
      if (changeList.Assets.Any())
      {
        if (!changeList.Submit())
        {
          errors.AppendLine("Failed to submit change list with pending file deletion(s)");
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

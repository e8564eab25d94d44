// Stand-in for the asset manager library, whose depot server can't be had here. Workspace files
// change at once; the depot folder changes on Submit.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rockstar.AssetManager.Interfaces;

namespace Rockstar.AssetManager
{
  /// <summary>
  /// A change list of FolderAssetManager. Each opened file is recorded as an edit, add or delete.
  /// </summary>
  public class FolderChangeList : IChangeList
  {
    private readonly FolderAssetManager assetManager;
    private readonly int number;
    private readonly List<FolderAsset> assets = new List<FolderAsset>();

    public FolderChangeList(FolderAssetManager assetManager, int number)
    {
      this.assetManager = assetManager;
      this.number = number;
    }

    public IEnumerable<IAsset> Assets
    {
      get { return assets; }
    }

    public string NumberAsString
    {
      get { return number.ToString(); }
    }

    /// <summary>
    /// Locks the file and opens it for edit. Returns null when another user holds the lock.
    /// </summary>
    public IAsset CheckoutAsset(string path)
    {
      string relativePath = assetManager.RelativePath(path);
      return assetManager.Lock(relativePath) ? Record(FolderAsset.Edit, relativePath) : null;
    }

    public IAsset MarkAssetForAdd(string path)
    {
      return Record(FolderAsset.Add, assetManager.RelativePath(path));
    }

    /// <summary>
    /// Removes the workspace file now; the depot's goes on Submit.
    /// </summary>
    public IAsset MarkAssetForDelete(string path)
    {
      string relativePath = assetManager.RelativePath(path);
      File.Delete(assetManager.WorkspacePath(relativePath));
      return Record(FolderAsset.Delete, relativePath);
    }

    /// <summary>
    /// Moves the workspace file of an asset opened here now, recording a delete and an add.
    /// </summary>
    public bool MoveAsset(IAsset asset, string newPath)
    {
      FolderAsset from = asset as FolderAsset;

      if (null == from || !assets.Contains(from))
      {
        return false;
      }

      string relativePath = assetManager.RelativePath(newPath);
      string newLocalPath = assetManager.WorkspacePath(relativePath);
      Directory.CreateDirectory(Path.GetDirectoryName(newLocalPath));
      File.Move(assetManager.WorkspacePath(from.RelativePath), newLocalPath);
      from.Action = FolderAsset.Delete;
      Record(FolderAsset.Add, relativePath);
      return true;
    }

    public void RevertUnchanged()
    {
      foreach (FolderAsset asset in assets.Where(a => FolderAsset.Edit == a.Action && IsUnchanged(a)).ToList())
      {
        assetManager.Unlock(asset.RelativePath);
        assets.Remove(asset);
      }
    }

    /// <summary>
    /// Restores the depot's copies into the workspace and drops every opened file.
    /// </summary>
    public void Revert(bool deleteAddedFiles)
    {
      foreach (FolderAsset asset in assets)
      {
        string depotPath = assetManager.DepotPath(asset.RelativePath);
        string localPath = assetManager.WorkspacePath(asset.RelativePath);

        if (File.Exists(depotPath))
        {
          FolderAssetManager.CopyFile(depotPath, localPath);
        }
        else if (deleteAddedFiles)
        {
          File.Delete(localPath);
        }

        assetManager.Unlock(asset.RelativePath);
      }

      assets.Clear();
    }

    /// <summary>
    /// Writes the recorded changes into the depot folder and releases the locks.
    /// </summary>
    public bool Submit()
    {
      foreach (FolderAsset asset in assets)
      {
        string depotPath = assetManager.DepotPath(asset.RelativePath);

        if (FolderAsset.Delete == asset.Action)
        {
          File.Delete(depotPath);
        }
        else
        {
          FolderAssetManager.CopyFile(assetManager.WorkspacePath(asset.RelativePath), depotPath);
        }

        assetManager.Unlock(asset.RelativePath);
      }

      assets.Clear();
      return true;
    }

    /// <summary>
    /// An empty change list holds nothing to release.
    /// </summary>
    public void Delete()
    {
    }

    private FolderAsset Record(string action, string relativePath)
    {
      FolderAsset asset = new FolderAsset { Action = action, RelativePath = relativePath };
      assets.Add(asset);
      return asset;
    }

    private bool IsUnchanged(FolderAsset asset)
    {
      string depotPath = assetManager.DepotPath(asset.RelativePath);
      string localPath = assetManager.WorkspacePath(asset.RelativePath);
      return File.Exists(depotPath) && File.Exists(localPath)
        && File.ReadAllBytes(depotPath).SequenceEqual(File.ReadAllBytes(localPath));
    }
  }

  /// <summary>
  /// A file opened in a FolderChangeList.
  /// </summary>
  public class FolderAsset : IAsset
  {
    public const string Edit = "edit";
    public const string Add = "add";
    public const string Delete = "delete";

    public string Action { get; set; }

    public string RelativePath { get; set; }
  }
}

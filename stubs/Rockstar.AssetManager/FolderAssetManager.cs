// Stand-in for the asset manager library, whose depot server can't be had here: the depot is a
// folder on this machine (P4Port), the workspace another (P4Workspace), and P4User holds the locks.
using System;
using System.IO;
using Rockstar.AssetManager.Infrastructure.Data;
using Rockstar.AssetManager.Interfaces;

namespace Rockstar.AssetManager
{
  /// <summary>
  /// Maps a depot path such as //depot/a/b to DepotFolder/a/b and WorkspaceFolder/a/b. Locks and
  /// the change list counter are kept in DepotFolder/.meta, apart from the depot's files.
  /// </summary>
  public class FolderAssetManager : IAssetManager
  {
    private readonly string depotRoot;

    public FolderAssetManager(string depotFolder, string workspaceFolder, string user, string depotRoot)
    {
      DepotFolder = Path.GetFullPath(depotFolder);
      WorkspaceFolder = Path.GetFullPath(workspaceFolder);
      User = user;
      this.depotRoot = depotRoot.Replace('\\', '/').TrimEnd('/');
    }

    public string DepotFolder { get; private set; }

    public string WorkspaceFolder { get; private set; }

    public string User { get; private set; }

    public string GetLocalPath(string path)
    {
      return WorkspacePath(RelativePath(path));
    }

    /// <summary>
    /// Copies a file, or a folder's whole tree, from the depot into the workspace. Returns false
    /// when the depot folder is missing, as a server that can't be reached.
    /// </summary>
    public bool GetLatest(string path, bool force)
    {
      if (!Directory.Exists(DepotFolder))
      {
        return false;
      }

      string relativePath = RelativePath(path);
      string depotPath = DepotPath(relativePath);

      if (File.Exists(depotPath))
      {
        CopyFile(depotPath, WorkspacePath(relativePath));
        return true;
      }

      if (!Directory.Exists(depotPath))
      {
        throw new Exception(path + " - no such file(s).");
      }

      Directory.CreateDirectory(WorkspacePath(relativePath));

      foreach (string file in Directory.GetFiles(depotPath, "*", SearchOption.AllDirectories))
      {
        CopyFile(file, WorkspacePath(file.Substring(DepotFolder.Length + 1)));
      }

      return true;
    }

    /// <summary>
    /// The depot keeps no history, so a deleted file is gone whatever includeDeleted says.
    /// </summary>
    public bool ExistsAsAsset(string path, bool includeDeleted)
    {
      return File.Exists(DepotPath(RelativePath(path)));
    }

    public FileStatus GetFileStatus(string path)
    {
      string owner = LockOwner(RelativePath(path));
      return new FileStatus { IsLocked = null != owner, IsLockedByMe = User == owner };
    }

    public IChangeList CreateChangeList(string description)
    {
      string counterPath = Path.Combine(DepotFolder, ".meta", "changes");
      Directory.CreateDirectory(Path.GetDirectoryName(counterPath));
      int number = File.Exists(counterPath) ? int.Parse(File.ReadAllText(counterPath)) + 1 : 1;
      File.WriteAllText(counterPath, number.ToString());
      return new FolderChangeList(this, number);
    }

    /// <summary>
    /// The path below the depot root, with /, of a depot or workspace path.
    /// </summary>
    internal string RelativePath(string path)
    {
      string normalized = path.Replace('\\', '/');

      if (normalized.StartsWith(depotRoot + "/", StringComparison.OrdinalIgnoreCase))
      {
        return normalized.Substring(depotRoot.Length + 1).Trim('/');
      }

      string fullPath = Path.GetFullPath(normalized).Replace('\\', '/').TrimEnd('/');
      string workspace = WorkspaceFolder.Replace('\\', '/') + "/";

      if (!fullPath.StartsWith(workspace, StringComparison.Ordinal))
      {
        throw new ArgumentException(path + " is neither under " + depotRoot + " nor in the workspace " + WorkspaceFolder);
      }

      return fullPath.Substring(workspace.Length);
    }

    internal string DepotPath(string relativePath)
    {
      return Path.Combine(DepotFolder, relativePath);
    }

    internal string WorkspacePath(string relativePath)
    {
      return Path.Combine(WorkspaceFolder, relativePath);
    }

    internal static void CopyFile(string from, string to)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(to));
      File.Copy(from, to, true);
    }

    /// <summary>
    /// Locks the file for User. Returns false when another user holds the lock.
    /// </summary>
    internal bool Lock(string relativePath)
    {
      string owner = LockOwner(relativePath);

      if (null != owner && User != owner)
      {
        return false;
      }

      string lockPath = LockPath(relativePath);
      Directory.CreateDirectory(Path.GetDirectoryName(lockPath));
      File.WriteAllText(lockPath, User);
      return true;
    }

    internal void Unlock(string relativePath)
    {
      if (User == LockOwner(relativePath))
      {
        File.Delete(LockPath(relativePath));
      }
    }

    private string LockOwner(string relativePath)
    {
      string lockPath = LockPath(relativePath);
      return File.Exists(lockPath) ? File.ReadAllText(lockPath) : null;
    }

    private string LockPath(string relativePath)
    {
      return Path.Combine(DepotFolder, ".meta", "locks", relativePath);
    }
  }
}

// Stand-in for the asset manager library, whose depot server can't be had here: the depot is a
// folder on this machine (P4Port), the workspace another (P4Workspace), and P4User holds the locks.
using System;
using System.IO;
using Rockstar.AssetManager.Infrastructure.Data;
using Rockstar.AssetManager.Interfaces;

namespace Rockstar.AssetManager
{
  /// <summary>
  /// Maps a depot path such as //depot/a/b to a/b in the depot folder and in the workspace folder.
  /// Locks and the change list counter are kept in the depot folder's .meta, apart from its files.
  /// </summary>
  public class FolderAssetManager : IAssetManager
  {
    private readonly string depotFolder;
    private readonly string workspaceFolder;
    private readonly string user;
    private readonly string depotRoot;

    public FolderAssetManager(string depotFolder, string workspaceFolder, string user, string depotRoot)
    {
      this.depotFolder = Path.GetFullPath(depotFolder);
      this.workspaceFolder = Path.GetFullPath(workspaceFolder);
      this.user = user;
      this.depotRoot = depotRoot.Replace('\\', '/').TrimEnd('/');
    }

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
      if (!Directory.Exists(depotFolder))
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
        CopyFile(file, WorkspacePath(file.Substring(depotFolder.Length + 1)));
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
      return new FileStatus { IsLocked = null != owner, IsLockedByMe = user == owner };
    }

    public IChangeList CreateChangeList(string description)
    {
      string counterPath = Path.Combine(depotFolder, ".meta", "changes");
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
      string workspace = workspaceFolder.Replace('\\', '/') + "/";

      if (!fullPath.StartsWith(workspace, StringComparison.Ordinal))
      {
        throw new ArgumentException(path + " is neither under " + depotRoot + " nor in the workspace " + workspaceFolder);
      }

      return fullPath.Substring(workspace.Length);
    }

    internal string DepotPath(string relativePath)
    {
      return Path.Combine(depotFolder, relativePath);
    }

    internal string WorkspacePath(string relativePath)
    {
      return Path.Combine(workspaceFolder, relativePath);
    }

    internal static void CopyFile(string from, string to)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(to));
      File.Copy(from, to, true);
    }

    /// <summary>
    /// Locks the file for this user. Returns false when another user holds the lock.
    /// </summary>
    internal bool Lock(string relativePath)
    {
      string owner = LockOwner(relativePath);

      if (null != owner && user != owner)
      {
        return false;
      }

      string lockPath = LockPath(relativePath);
      Directory.CreateDirectory(Path.GetDirectoryName(lockPath));
      File.WriteAllText(lockPath, user);
      return true;
    }

    internal void Unlock(string relativePath)
    {
      if (user == LockOwner(relativePath))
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
      return Path.Combine(depotFolder, ".meta", "locks", relativePath);
    }
  }
}

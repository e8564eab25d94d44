// Stand-in for the asset manager library, whose depot server can't be had here. It holds only the
// members that LipsyncBuilder calls; FolderAssetManager keeps the depot in a folder on this machine.
using System.Collections.Generic;
using Rockstar.AssetManager.Infrastructure.Data;

namespace Rockstar.AssetManager.Interfaces
{
  /// <summary>
  /// A file opened in a change list.
  /// </summary>
  public interface IAsset
  {
  }

  /// <summary>
  /// Reads the depot into the workspace and opens change lists. Every path may be a depot path
  /// (under the depot root) or a workspace path, with / or \.
  /// </summary>
  public interface IAssetManager
  {
    string GetLocalPath(string path);

    bool GetLatest(string path, bool force);

    bool ExistsAsAsset(string path, bool includeDeleted);

    FileStatus GetFileStatus(string path);

    IChangeList CreateChangeList(string description);
  }

  /// <summary>
  /// A numbered set of opened files that is submitted to the depot, or reverted, as one.
  /// </summary>
  public interface IChangeList
  {
    IEnumerable<IAsset> Assets { get; }

    string NumberAsString { get; }

    IAsset CheckoutAsset(string path);

    IAsset MarkAssetForAdd(string path);

    IAsset MarkAssetForDelete(string path);

    bool MoveAsset(IAsset asset, string newPath);

    void RevertUnchanged();

    void Revert(bool deleteAddedFiles);

    bool Submit();

    void Delete();
  }
}

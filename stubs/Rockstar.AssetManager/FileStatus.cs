// Stand-in for the asset manager library, whose depot server can't be had here.
namespace Rockstar.AssetManager.Infrastructure.Data
{
  /// <summary>
  /// The lock state of a depot file.
  /// </summary>
  public class FileStatus
  {
    public bool IsLocked { get; set; }

    public bool IsLockedByMe { get; set; }
  }
}

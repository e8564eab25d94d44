using System.ServiceProcess;
using System.Threading;
using Rockstar.AssetManager;
using Rockstar.AssetManager.Interfaces;

namespace LipsyncBuilder
{
  /// <summary>
  /// The service: starts the lipsync pass and the bank rebuild pass, each with an asset manager of
  /// its own, on background threads.
  /// </summary>
  public class LipsyncBuilderService : ServiceBase
  {
    private readonly Settings settings;

    public LipsyncBuilderService(Settings settings)
    {
      this.settings = settings;
      ServiceName = "LipsyncBuilder";
    }

    /// <summary>
    /// Starts both passes and returns.
    /// </summary>
    public void Run()
    {
      LipsyncBuilder lipsyncBuilder = new LipsyncBuilder(settings, CreateAssetManager());
      BankBuilder bankBuilder = new BankBuilder(settings, CreateAssetManager());
      new Thread(lipsyncBuilder.Run) { IsBackground = true }.Start();
      new Thread(bankBuilder.Run) { IsBackground = true }.Start();
    }

    protected override void OnStart(string[] args)
    {
      Run();
    }

    private IAssetManager CreateAssetManager()
    {
      return new FolderAssetManager(settings.P4Port, settings.P4Workspace, settings.P4User, settings.P4DepotRoot);
    }
  }
}

using System;
using System.IO;
using System.ServiceProcess;
using System.Reflection;

namespace LipsyncBuilder
{
  /// <summary>
  /// Runs as a Windows service, or with -CommandLine as a console loop for testing.
  /// </summary>
  public static class Program
  {
    private const string SettingsPath = "lipsync_builder_settings.xml";

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    public static void Main(string[] args)
    {
      // This allows for testing of the service in command line without having to install
      bool commandLine = args.Length > 0 && string.Compare(args[0], "-CommandLine", StringComparison.OrdinalIgnoreCase) == 0;

      if (!commandLine)
      {
        String pathToExe = Assembly.GetExecutingAssembly().Location;
        String directory = Path.GetDirectoryName(pathToExe);
        // Services start in the system directory. This makes relative paths, the settings file's
        // among them, resolve next to the executable.
        Environment.CurrentDirectory = directory;
      }

      Settings settings;
      bool initSettingsSuccess = InitSettings(out settings);

      if (!initSettingsSuccess)
      {
        Console.WriteLine("Failed to initialize the settings");
        return;
      }

      if (commandLine)
      {
        Console.Out.WriteLine("Running in command line mode");
        LipsyncBuilderService service = new LipsyncBuilderService(settings);
        service.Run();
        // Run is expected to return after starting work, so the process is kept alive here.
        while (true)
        {
          System.Threading.Thread.Sleep(100);
        }
      }

      ServiceBase[] ServicesToRun;
      ServicesToRun = new ServiceBase[] 
			{ 
				new LipsyncBuilderService(settings) 
			};

      ServiceBase.Run(ServicesToRun);
    }

    private static bool InitSettings(out Settings settings)
    {
      if (!File.Exists(SettingsPath))
      {
        Console.WriteLine("Failed to find settings file: lipsync_builder_settings.xml");
        settings = null;
        return false;
      }

      settings = new Settings(SettingsPath);
      return true;
    }
  }
}

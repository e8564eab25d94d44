using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LipsyncBuilder
{
  /// <summary>
  /// The service's settings, read from an XML file whose root holds an element per property.
  /// Local paths are made absolute when the file is read, since the viseme builder tool runs in
  /// another working directory.
  /// </summary>
  public class Settings
  {
    public Settings(string path)
    {
      XElement root = XDocument.Load(path).Root;
      WatchDepotPath = (string)root.Element("WatchDepotPath");
      PendingBankBuildPath = (string)root.Element("PendingBankBuildPath");
      ProjectSettingsDepotPath = (string)root.Element("ProjectSettingsDepotPath");
      ModuleExeDepotPath = (string)root.Element("ModuleExeDepotPath");
      VisemeBuilderDepotPath = (string)root.Element("VisemeBuilderDepotPath");
      VisemeBuilderWorkingDepotPath = (string)root.Element("VisemeBuilderWorkingDepotPath");
      PendingWavesDepotPath = (string)root.Element("PendingWavesDepotPath");
      BuiltWavesDepotPath = (string)root.Element("BuiltWavesDepotPath");
      Platforms = root.Element("Platforms").Elements("Platform").Select(e => e.Value).ToList();
      ProcessedPath = LocalPath(root, "ProcessedPath");
      WavesFolderLocalPath = LocalPath(root, "WavesFolderLocalPath");
      FaceFxExeLocalPath = LocalPath(root, "FaceFxExeLocalPath");
      LogfilePath = LocalPath(root, "LogfilePath");
      P4Port = (string)root.Element("P4Port");
      P4Workspace = (string)root.Element("P4Workspace");
      P4User = (string)root.Element("P4User");
      P4Password = (string)root.Element("P4Password");
      P4DepotRoot = (string)root.Element("P4DepotRoot");
      RefreshFrequency = (int)root.Element("RefreshFrequency");
      MaxRetryAttempts = (int)root.Element("MaxRetryAttempts");
      SmtpServer = (string)root.Element("SmtpServer");
      SmtpPort = (int)root.Element("SmtpPort");
      EmailFrom = (string)root.Element("EmailFrom");
      EmailTo = (string)root.Element("EmailTo");
    }

    public string WatchDepotPath { get; private set; }

    public string PendingBankBuildPath { get; private set; }

    public string ProjectSettingsDepotPath { get; private set; }

    public string ModuleExeDepotPath { get; private set; }

    public string VisemeBuilderDepotPath { get; private set; }

    public string VisemeBuilderWorkingDepotPath { get; private set; }

    /// <summary>
    /// Holds a {platform} token.
    /// </summary>
    public string PendingWavesDepotPath { get; private set; }

    /// <summary>
    /// Holds a {platform} token.
    /// </summary>
    public string BuiltWavesDepotPath { get; private set; }

    public IList<string> Platforms { get; private set; }

    public string ProcessedPath { get; private set; }

    public string WavesFolderLocalPath { get; private set; }

    public string FaceFxExeLocalPath { get; private set; }

    /// <summary>
    /// The viseme builder tool's log file, or empty for none.
    /// </summary>
    public string LogfilePath { get; private set; }

    public string P4Port { get; private set; }

    public string P4Workspace { get; private set; }

    public string P4User { get; private set; }

    public string P4Password { get; private set; }

    public string P4DepotRoot { get; private set; }

    /// <summary>
    /// The pause between two passes, in milliseconds.
    /// </summary>
    public int RefreshFrequency { get; private set; }

    public int MaxRetryAttempts { get; private set; }

    public string SmtpServer { get; private set; }

    public int SmtpPort { get; private set; }

    public string EmailFrom { get; private set; }

    /// <summary>
    /// One address, or several separated by commas.
    /// </summary>
    public string EmailTo { get; private set; }

    private static string LocalPath(XElement root, string name)
    {
      string path = (string)root.Element(name);
      return string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path);
    }
  }
}

// Stand-in for the viseme builder tool, which drives a commercial facial animation program that
// can't be had here. It takes the "-name value" arguments that LipsyncBuilder passes, lists the
// .wav files of the speech folder and makes no animation data.
using System;
using System.Collections.Generic;
using System.IO;

namespace VisemeBuilder
{
  public static class Program
  {
    /// <summary>
    /// Writes a line for each .wav of -wavesfolder/-speechfolder and appends a summary line to
    /// -logfile when given. Exits with 1 when the folder is missing or holds no .wav.
    /// </summary>
    public static int Main(string[] args)
    {
      Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      for (int i = 0; i + 1 < args.Length; i += 2)
      {
        options[args[i].TrimStart('-')] = args[i + 1];
      }

      string speechFolder = options["speechfolder"];
      string folder = Path.Combine(options["wavesfolder"], speechFolder);

      if (!Directory.Exists(folder))
      {
        Console.Error.WriteLine("Speech folder not found: " + folder);
        return 1;
      }

      string[] waves = Directory.GetFiles(folder, "*.wav");

      if (0 == waves.Length)
      {
        Console.Error.WriteLine("No .wav files in speech folder: " + folder);
        return 1;
      }

      foreach (string wave in waves)
      {
        Console.WriteLine("Processed " + wave);
      }

      string logFile;

      if (options.TryGetValue("logfile", out logFile))
      {
        File.AppendAllText(logFile, string.Format("{0}: {1} wave(s){2}", speechFolder, waves.Length, Environment.NewLine));
      }

      return 0;
    }
  }
}

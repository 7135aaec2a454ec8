using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace ConfigTuner
{
  internal static class Utils
  {
    public static void EnsureEngineConfig()
    {
      EnsureGameFile(App.engineConfig, "engine_config.xml");
    }

    public static void EnsureGraphicsSettings()
    {
      EnsureGameFile(App.graphicsSettings, "system/data/graphics_settings.xml");
    }

    /// <summary>
    /// Deletes the engine config copy when it holds the same XML as the game's own, so switching
    /// every tweak off leaves no override behind.
    /// </summary>
    public static void RemoveEqualEngineConfig()
    {
      var modded = new XmlDocument();
      modded.Load(App.engineConfig);
      var original = new XmlDocument();
      original.Load(new MemoryStream(ReadGameFile("engine_config.xml")));
      if (modded.DocumentElement.OuterXml == original.DocumentElement.OuterXml)
      {
        File.Delete(App.engineConfig);
        DeleteEmptyTree(Path.GetDirectoryName(App.engineConfig),
          App.CurrentFolder + @"\res_mods\" + App.fullVersion);
      }
    }

    /// <summary>
    /// Deletes folder while it is empty, then its parent and so on up to root; root itself stays.
    /// </summary>
    public static void DeleteEmptyTree(string folder, string root)
    {
      while (folder.StartsWith(root + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)
        && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
      {
        Directory.Delete(folder);
        folder = Path.GetDirectoryName(folder);
      }
    }

    public static byte[] ExtractToMemory(ZipFile zipFile, ZipEntry zipEntry)
    {
      using (var input = zipFile.GetInputStream(zipEntry))
      using (var output = new MemoryStream())
      {
        input.CopyTo(output);
        return output.ToArray();
      }
    }

    public static void ExtractZipFile(ZipFile zipFile, ZipEntry zipEntry, string file)
    {
      using (var input = zipFile.GetInputStream(zipEntry))
      using (var output = File.Create(file))
        input.CopyTo(output);
    }

    private static void EnsureGameFile(string filename, string entryName)
    {
      if (File.Exists(filename))
        return;
      Directory.CreateDirectory(Path.GetDirectoryName(filename));
      File.WriteAllBytes(filename, ReadGameFile(entryName));
    }

    /// <summary>
    /// The game's own copy of a file: the entry of the first package that holds it.
    /// </summary>
    private static byte[] ReadGameFile(string entryName)
    {
      foreach (var pkgFile in Directory.GetFiles(App.CurrentFolder + @"\res\packages", "*.pkg"))
      {
        using (var zipFile = new ZipFile(pkgFile))
        {
          var entry = zipFile.GetEntry(entryName);
          if (entry != null)
            return ExtractToMemory(zipFile, entry);
        }
      }
      throw new FileNotFoundException("Unable to find " + entryName + " in the game's packages");
    }
  }
}

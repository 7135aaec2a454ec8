/*
 * Shrinks the DDS textures held in the game's .pkg zip archives by running an extracted crunch
 * executable on each one and writing the result under res_mods\<fullVersion>; when _isCleanup is
 * set it deletes those outputs instead. Process starts a BackgroundWorker whose DoWork runs
 * Prepare and queues one pool item per texture. Once the pool is idle, DoWork closes the archives,
 * removes the temp folder and sets StreamedTexturePrecache Mode. Work items share counters, flags
 * and output folders through lock(typeof(App)). GetState infers the previously chosen ratio from
 * the sizes of two output files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;
using System.Windows.Shell;
using ICSharpCode.SharpZipLib.Zip;
using System.ComponentModel;
using Amib.Threading;
using System.Reflection;

namespace ConfigTuner
{
  /// <summary>
  /// Work item payload: the entry to process and the open archive it belongs to, which must stay
  /// open until the pool drains.
  /// </summary>
  public class TaskInfo
  {
    public ZipEntry Entry { get; set; }
    public ZipFile File { get; set; }
  }

  /// <summary>
  /// Scale is the relative rescale factor for entries whose path matches Pattern. HasMipmaps false
  /// makes ProcessSingleTexture pass mipMode None instead of Generate.
  /// </summary>
  public class ScaleLimit
  {
    public string Pattern { get; set; }
    public double Scale { get; set; }
    public bool HasMipmaps { get; set; } = true;
  }

  internal static class Textures
  {
    public static readonly string TempFolder = Path.GetTempPath() + @"WOTConfigTuner.tmp";
    private static readonly string Executable = TempFolder + @"\crunch_upx.exe";
    private static SmartThreadPool STP = new SmartThreadPool();
    /// <summary>
    /// Case-insensitive regexes tested against each entry name; any match drops the entry from
    /// compression. Patterns without ^ match anywhere in the name.
    /// </summary>
    private static readonly List<string> ExcludeList = new List<string>()
    {
      @"^scripts", @"^objects",
      @"^content/Buildings/00_Detail_Sets", @"^content/.+(BAM|BANM|BGMM).dds", @"^content/hangars",
      @"^content/interface",
      "maps/landscape",
      "maps/fx/damage_stickers/",
      "maps/spots", "mmap.dds", "mao.dds",
      @"^gui",
      @"system/maps", @"system/fonts",
      "/ovmap.dds"
    };
    /// <summary>
    /// When it has entries, only textures matching one of its patterns are listed, and a name that
    /// starts with a pattern takes that pattern's scale.
    /// </summary>
    private static readonly List<ScaleLimit> OnlyList = new List<ScaleLimit>();
    /// <summary>
    /// Per-path limits where the last matching entry wins, so later, narrower patterns override
    /// broader ones. For example, vehicles/x/y_AO.dds matches both ^vehicles/ (1/16) and the _AO
    /// pattern (1/8), and gets 1/8.
    /// </summary>
    private static readonly List<ScaleLimit> Scales = new List<ScaleLimit>()
    {
      new ScaleLimit() { Pattern = @"^content/Buildings/(00_Detail_Sets|00_Tiles)", Scale = 1.0 / 8.0 },
      new ScaleLimit() { Pattern = @"^content/Buildings/((?!00_).)", Scale = 1.0 / 16.0 },
      new ScaleLimit() { Pattern = @"^content/Decor", Scale = 1.0 / 4.0 },
      new ScaleLimit() { Pattern = @"^content/Environment/((?!00_).)+", Scale = 1.0 / 4.0 },
      new ScaleLimit() { Pattern = @"^content/Environment/env", Scale = 1.0 / 2.0 },
      new ScaleLimit() { Pattern = @"^content/GatesAndFences", Scale = 1.0 / 4.0 },
      new ScaleLimit() { Pattern = @"^content/MilitaryEnvironment/((?!00_).)+", Scale = 1.0 / 4.0 },
      new ScaleLimit() { Pattern = @"^content/MillitaryInstallations", Scale = 1.0 / 16.0 },
      new ScaleLimit() { Pattern = @"^content/Outland/((?!00_).)+", Scale = 1.0 / 4.0 },
      new ScaleLimit() { Pattern = @"^content/Railway", Scale = 1.0 / 4.0 },
      new ScaleLimit() { Pattern = @"^maps/skyboxes", Scale = 1.0 / 4.0, HasMipmaps = false },
      new ScaleLimit() { Pattern = @"^maps/fx/", Scale = 1.0 / 8.0 },
      new ScaleLimit() { Pattern = @"^particles", Scale = 1.0 / 8.0 },
      new ScaleLimit() { Pattern = @"^particles/content_deferred/GFX_", Scale = 1.0 / 4.0 },
      new ScaleLimit() { Pattern = @"^vegetation/", Scale = 1.0 / 4.0 },
      new ScaleLimit() { Pattern = @"^vehicles/", Scale = 1.0 / 16.0 },
      new ScaleLimit() { Pattern = @"^vehicles/[\w/-]+_AO.dds", Scale = 1.0 / 8.0 },
      new ScaleLimit() { Pattern = @"^vehicles/[\w/-]+_track_([\d_])*AM.dds", Scale = 1.0 / 8.0 }
    };
    private static int _textureCount;
    private static double _scale = 0.0;
    private static BackgroundWorker _worker;
    private static int _currentFile = 0;
    private static bool _isCanceled = false;
    /// <summary>
    /// Set before Process is called. It switches work items from compressing to deleting, and
    /// changes the labels and the final precache mode.
    /// </summary>
    public static bool _isCleanup = false;

    /// <summary>
    /// Path stems taken from .atlas_processed entries; any DDS name that contains one is skipped.
    /// </summary>
    private static List<string> atlases;
    private static List<string> _packages;
    private static List<ZipFile> _openPackages;

    #region Log Utils
    private static void LogWrite(string message)
    {
      lock (typeof(App))
        File.AppendAllText(App.CurrentFolder + @"\WOTConfigTuner.log", DateTime.Now.ToString("HH:mm:ss.fff ") + message + Environment.NewLine);
    }

    private static void LogClean()
    {
      File.WriteAllText(App.CurrentFolder + @"\WOTConfigTuner.log", "assembly " + Assembly.GetEntryAssembly().GetName().Version.ToString() + Environment.NewLine);
    }
    #endregion
    #region Texture Utils
    /// <summary>
    /// Must run before ProcessTextures. It fills _packages (skipping names ending in _hd.pkg) and
    /// builds the atlas list and the count that the texture filter and progress depend on.
    /// </summary>
    private static void Prepare()
    {
      Directory.CreateDirectory(TempFolder);
      App.ExtractResource(Executable, "ConfigTuner.Resources.crunch_upx.exe", false);
      _packages = new List<string>();
      foreach (var pkgFile in Directory.GetFiles(App.CurrentFolder + @"\res\packages", "*.pkg").Where(x => !x.EndsWith(@"_hd.pkg")))
        _packages.Add(pkgFile);
      CountFiles();
    }

    private static void GetAtlases(ZipFile zipFile)
    {
      foreach (ZipEntry entry in zipFile.Cast<ZipEntry>().Where(ze => ze.Name.ToLower().EndsWith(@".atlas_processed")))
      {
        // The entry is decoded with Encoding.Default, and every content/... path ending in .png is
        // kept without the extension; content/a/b.png adds content/a/b.
        foreach (Match m in Regex.Matches(Encoding.Default.GetString(Utils.ExtractToMemory(zipFile, entry)), @"(content/[\w_/]+).png"))
        {
          atlases.Add(m.Groups[1].Value);
        }
      }
    }

    /// <summary>
    /// Returns a lazy query, so CountFiles and ProcessTextures each evaluate it again. The two
    /// agree only while atlases and the lists stay unchanged.
    /// </summary>
    private static IEnumerable<ZipEntry> GetTextureList(ZipFile zipFile)
    {
      if (OnlyList.Count > 0)
        return
          zipFile.Cast<ZipEntry>().Where(
          ze => ze.Name.ToLower().EndsWith(".dds")
          && OnlyList.Any(x => Regex.IsMatch(ze.Name, x.Pattern, RegexOptions.IgnoreCase))
          && !atlases.Any(x => ze.Name.Contains(x))
          && !ExcludeList.Any(x => Regex.IsMatch(ze.Name, x, RegexOptions.IgnoreCase)));
      else
        return
          zipFile.Cast<ZipEntry>().Where(
          ze => ze.Name.ToLower().EndsWith(".dds")
          && !atlases.Any(x => ze.Name.Contains(x))
          && !ExcludeList.Any(x => Regex.IsMatch(ze.Name, x, RegexOptions.IgnoreCase)));
    }

    private static void CountFiles()
    {
      _textureCount = 0;
      atlases = new List<string>();
      // Atlases from every package are gathered in a first pass before any counting, because an
      // atlas in one package can exclude textures in another.
      foreach (var pkgFile in _packages)
      {
        ZipFile zipFile = new ZipFile(pkgFile);
        GetAtlases(zipFile);
        zipFile.Close();
      }
      foreach (var pkgFile in _packages)
      {
        ZipFile zipFile = new ZipFile(pkgFile);
        _textureCount += GetTextureList(zipFile).Count();
        zipFile.Close();
      }
    }

    private static void Cleanup()
    {
      foreach (var fsEntry in Directory.GetFileSystemEntries(TempFolder))
      {
        if (Path.GetExtension(fsEntry) != ".txt")
          File.Delete(fsEntry);
      }
      Directory.Delete(TempFolder);
    }

    /// <summary>
    /// Pool callback. Once _isCanceled is set, items that start afterwards do nothing and are not
    /// counted, while items already running finish.
    /// </summary>
    private static void ProcessQueuedTexture(object pTaskInfo)
    {
      if (!(pTaskInfo is TaskInfo singleFileTask))
        return;
      if (!_isCanceled)
        ProcessSingleTexture(singleFileTask.File, singleFileTask.Entry);
    }

    private static void ProcessSingleTexture(ZipFile zipfile, ZipEntry zipentry)
    {
      Process p;
      string tempFile = TempFolder + "\\" + Path.ChangeExtension(Path.GetRandomFileName(), "dds");
      string filename = (App.CurrentFolder + @"\res_mods\" + App.fullVersion + @"\" + zipentry.Name).Replace('/', '\\');

      if (!_isCleanup)
      {
        Utils.ExtractZipFile(zipfile, zipentry, tempFile);
        lock (typeof(App))
          Directory.CreateDirectory(Path.GetDirectoryName(filename));

        double scaleLocal = _scale;
        string mipMode = "Generate";

        double[] onlyListScales =
          OnlyList.Where(x => zipentry.Name.ToLower().StartsWith(x.Pattern)).Select(x => x.Scale).ToArray();
        if (onlyListScales.Length > 0)
          scaleLocal = onlyListScales.Last();

        var scaleMatched = Scales.Where(x => Regex.IsMatch(zipentry.Name, x.Pattern, RegexOptions.IgnoreCase)).LastOrDefault();
        if (scaleMatched != null)
        {
          scaleLocal = scaleMatched.Scale;
          mipMode = scaleMatched.HasMipmaps ? mipMode : "None";
        }
        // The chosen factor is then raised to at least _scale, so a texture is never shrunk more
        // than the user ratio. With ratio 1/4 a vehicle texture (table 1/16) gets 1/4; with ratio
        // 1/32 it gets 1/16.
        scaleLocal = scaleLocal > _scale ? scaleLocal : _scale;

        lock (typeof(App))
        {
          // Scale is formatted with the invariant culture, so 0.125 never becomes 0,125. Both
          // relrescale values are the same, so width and height are scaled alike.
          p = new Process
          {
            StartInfo =
            {
              FileName = Executable,
              Arguments = " /relrescale " + scaleLocal.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + scaleLocal.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                  " /mipMode " + mipMode +
                  " /dxtQuality superfast /helperThreads 0 /noprogress /forcewrite /usesourceformat /out \"" + filename + "\" -file \"" + tempFile + "\"",
              WindowStyle = ProcessWindowStyle.Hidden,
              WorkingDirectory = TempFolder
            }
          };
          p.Start();
          p.PriorityClass = ProcessPriorityClass.Idle;
        }
        // Waiting happens outside the lock, so several crunch processes run at once, one per pool
        // thread.
        p.WaitForExit();
        lock (typeof(App))
        {
          // A failed run may leave a partial output, so that output is deleted and empty folders
          // up to res_mods\<fullVersion> are pruned. The temp copy is removed either way.
          if (p.ExitCode != 0)
          {
            if (File.Exists(filename))
              File.Delete(filename);
            Utils.DeleteEmptyTree(Path.GetDirectoryName(filename),
              App.CurrentFolder + @"\res_mods\" + App.fullVersion);
          }
          File.Delete(tempFile);
        }
        p.Dispose();
      }
      else
      {
        // Cleanup mode deletes this entry's output if it is present, then prunes any emptied
        // folders.
        lock (typeof(App))
        {
          Thread.Sleep(1);
          if (File.Exists(filename))
            File.Delete(filename);
          Utils.DeleteEmptyTree(Path.GetDirectoryName(filename),
            App.CurrentFolder + @"\res_mods\" + App.fullVersion);
        }
      }
      lock (typeof(App))
        _currentFile++;
      // Progress is reported in thousandths of a percent: 250 of 1000 files gives 25000, which
      // Worker_ProgressChanged turns back into 25%.
      if (!_isCanceled)
        _worker.ReportProgress((int)((double)_currentFile / _textureCount * 100000));
    }
    private static void ProcessTextures(DoWorkEventArgs e)
    {
      _currentFile = 0;
      _isCanceled = false;
      STP.MaxThreads = (Environment.ProcessorCount < 2 ? 1 : Environment.ProcessorCount);
      _openPackages = new List<ZipFile>();
      foreach (var pkgFile in _packages)
      {
        // Each archive stays open in _openPackages because queued items read from it after this
        // method returns; queuing does not wait for any item.
        ZipFile zipFile = new ZipFile(pkgFile);
        _openPackages.Add(zipFile);
        foreach (ZipEntry entry in GetTextureList(zipFile))
        {
          STP.QueueWorkItem<TaskInfo>(ProcessQueuedTexture, new TaskInfo { File = zipFile, Entry = entry }, WorkItemPriority.Normal);
        }
      }
    }
    #endregion

    public static void Process()
    {
      Ui.Disable();
      Ui.MWindow.btnStop.Visibility = System.Windows.Visibility.Visible;
      Ui.MWindow.btnCompress.Visibility = System.Windows.Visibility.Collapsed;
      Ui.MWindow.btnCleanup.Visibility = System.Windows.Visibility.Collapsed;

      GC.Collect(GC.MaxGeneration);
      _worker = new BackgroundWorker()
      {
        WorkerReportsProgress = true,
        WorkerSupportsCancellation = true
      };

      _worker.DoWork += Worker_ProcessThreaded;
      _worker.RunWorkerCompleted += Worker_ProcessCompleted;
      _worker.ProgressChanged += Worker_ProgressChanged;

      Ui.InProgress = true;
      Ui.MWindow.lblProgress.Visibility = System.Windows.Visibility.Visible;
      Ui.MWindow.lblProgress.Content = App.Loc(_isCleanup ? "CleaningUp" : "Compressing") + "... 0%";

      // Indices 0 to 4 map to 1/2 through 1/32; any other index keeps the previous _scale.
      switch (Ui.MWindow.cbRatio.SelectedIndex)
      {
        case 0: _scale = 1.0 / 2.0; break;
        case 1: _scale = 1.0 / 4.0; break;
        case 2: _scale = 1.0 / 8.0; break;
        case 3: _scale = 1.0 / 16.0; break;
        case 4: _scale = 1.0 / 32.0; break;
      }
      _worker.RunWorkerAsync(_worker);
    }

    private static void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      double percent = (double)e.ProgressPercentage / 1000;
      Ui.MWindow.lblProgress.Content = App.Loc(_isCleanup ? "CleaningUp" : "Compressing") + "... " + ((int)percent).ToString() + "%";
      Ui.MWindow.TaskBarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
      Ui.MWindow.TaskBarItemInfo.ProgressValue = percent / 100;
    }

    private static void Worker_ProcessThreaded(object sender, DoWorkEventArgs e)
    {
      Prepare();
      ProcessTextures(e);
      // Queueing returns immediately, so the worker polls until the pool drains before closing
      // the packages and deleting the temp folder.
      while (!STP.IsIdle)
      {
        Thread.Sleep(100);
      }
      foreach (var zipFile in _openPackages)
        zipFile.Close();
      Cleanup();

      // Runs after all items and Cleanup. Mode becomes OFF after compressing and AUTO after
      // cleanup, then Utils.RemoveEqualEngineConfig is called. A missing node throws and shows up
      // as e.Error.
      Utils.EnsureEngineConfig();
      var xmlDoc = new XmlDocument();
      xmlDoc.Load(App.engineConfig);
      xmlDoc.DocumentElement.SelectSingleNode(@"/engine_config.xml/renderer/StreamedTexturePrecache/Mode").InnerText = _isCleanup ? "\tAUTO\t" : "\tOFF\t";
      xmlDoc.Save(App.engineConfig);
      Utils.RemoveEqualEngineConfig();
    }

    private static void Worker_ProcessCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      Ui.InProgress = false;
      Ui.MWindow.btnStop.Visibility = System.Windows.Visibility.Collapsed;
      Ui.MWindow.btnCleanup.Visibility = System.Windows.Visibility.Visible;
      Ui.MWindow.btnCompress.Visibility = System.Windows.Visibility.Visible;
      // An error message comes first, then the interrupted text for the current mode; otherwise
      // both modes show textureCompleted.
      Ui.MWindow.lblProgress.Content = e.Error != null ? App.Loc("Error") + ": " + e.Error.Message : _isCanceled ? App.Loc(_isCleanup ? "cleanupInterrupted" : "textureInterrupted") : App.Loc("textureCompleted");
      Ui.MWindow.TaskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
      Ui.MWindow.TaskBarItemInfo.ProgressValue = 0.0;
      Ui.Enable();
    }

    internal static void Terminate()
    {
      // The flag is set before CancelAsync so queued items stop at once. DoWork does not check
      // CancellationPending, so it still waits for running items and then does its cleanup steps.
      _isCanceled = true;
      _worker.CancelAsync();
      Ui.InProgress = false;
      GC.Collect(GC.MaxGeneration);
    }
    
    private static void Worker_GetState(object sender, DoWorkEventArgs e)
    {
      var file1 = App.CurrentFolder + @"\res_mods\" + App.fullVersion + @"\spaces\01_karelia\flora_scale_map.dds";
      var file2 = App.CurrentFolder + @"\res_mods\" + App.fullVersion + @"\vehicles\russian\R110_Object_260\Object_260_HangarShadowMap.dds";
      // Each known size of the first file, paired with an expected size of the second, maps to a
      // result from 1 to 5. A missing file or any other pair gives 0; for example, 87508 with 2896
      // gives 3.
      if (File.Exists(file1) && File.Exists(file2))
      {
        var s1 = new FileInfo(file1).Length;
        if (s1 == 5588)
        {
          e.Result = (new FileInfo(file2).Length == 848 ? 5 : 0);
          return;
        }
        var s2 = new FileInfo(file2).Length;
        switch (s1)
        {
          case 21972:
            e.Result = (s2 != 848 ? 0 : 4);
            return;
          case 87508:
            e.Result = (s2 != 2896 ? 0 : 3);
            return;
          case 349652:
            e.Result = (s2 != 11088 ? 0 : 2);
            return;
          case 1398228:
            e.Result = (s2 != 43856 ? 0 : 1);
            return;
          default:
            e.Result = 0;
            break;
        }
      }
      else
        e.Result = 0;
    }
    
    private static void Worker_GetStateCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // A result r selects combo index r - 1, so 3 selects 1/8. A result of 0 leaves the selection
      // unchanged.
      if ((int)e.Result > 0)
        Ui.MWindow.cbRatio.SelectedIndex = (int)e.Result - 1;
    }

    public static void GetState()
    {
      var workerGetState = new BackgroundWorker();
      workerGetState.DoWork += Worker_GetState;
      workerGetState.RunWorkerCompleted += Worker_GetStateCompleted;
      // The size check runs on a background worker, and its completion handler applies the result.
      workerGetState.RunWorkerAsync();
    }
  }
}

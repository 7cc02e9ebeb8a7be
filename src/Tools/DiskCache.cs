using System.Collections.Concurrent;

namespace MelsaNex.ModCore.Tools;

/// <summary>
/// Files a mod downloads. Everything lives under BepInEx's cache folder, and files no mod has
/// used for a number of launches are removed. Names are scoped per owner because two mods
/// must never share a file.
/// </summary>
public static class DiskCache
{
  private static Dictionary<string, int>? _index;
  private static readonly HashSet<string> Used = new(StringComparer.OrdinalIgnoreCase);
  private static int _launch = -1;

  public static string Root => Path.Combine(BepInEx.Paths.CachePath, "ModCore");

  public const int KeepLaunches = 3;
  private static string IndexPath => Path.Combine(Root, "index.txt");

  public static string PathFor(string owner, string file)
  {
    var dir = Path.Combine(Root, Clean(owner));
    Directory.CreateDirectory(dir);
    var path = Path.Combine(dir, Clean(file));
    // Add is true only the first time a path is asked for this launch. Before Prune runs, Prune
    // stamps all such paths itself.
    if (Used.Add(path) && _launch >= 0)
    {
      // Prune has already run, so the index gets the true value now and not the next launch's guess.
      try
      {
        LoadIndex();
        _index![Relative(path)] = _launch;
        SaveIndex();
      }
      catch (Exception ex) { CoreLog.Once("diskcache:late", "cache index: " + ex.Message); }
    }
    return path;
  }

  /// <summary>
  /// Starts reading files in the background, so that a later <see cref="ReadAllBytes"/> of the
  /// same path can take the bytes already read.
  /// </summary>
  public static void Prefetch(params string[] paths)
  {
    // GetOrAdd keeps a path from being read twice at once. A failed read yields null, which makes
    // ReadAllBytes fall back to reading from disk.
    foreach (var path in paths)
      if (!string.IsNullOrEmpty(path) && File.Exists(path))
        Reads.GetOrAdd(path, p => Task.Run(() =>
        {
          try { return File.ReadAllBytes(p); }
          catch { return null; }
        }));
  }

  /// <summary>Files under a mod's cache folder. Empty when the mod has not cached anything yet.</summary>
  public static string[] FilesOf(string owner)
  {
    var dir = Path.Combine(Root, Clean(owner));
    return Directory.Exists(dir) ? Directory.GetFiles(dir) : Array.Empty<string>();
  }

  public static byte[] ReadAllBytes(string path)
  {
    // The prefetched bytes are taken once; any later read of the path goes to disk. GetResult
    // blocks until the background read finishes.
    if (Reads.TryRemove(path, out var read))
    {
      var bytes = read.GetAwaiter().GetResult();
      if (bytes is not null)
        return bytes;
    }
    return File.ReadAllBytes(path);
  }

  private static readonly ConcurrentDictionary<string, Task<byte[]?>> Reads = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Deletes what no mod has used in three launches, then drops its entry, then the folder
  /// left empty. A file this launch uses counts as used this launch.
  /// </summary>
  internal static void Prune()
  {
    // Runs once per launch; later calls return after the launch number is set.
    if (_launch >= 0)
      return;
    try
    {
      if (!Directory.Exists(Root))
        return;
      LoadIndex();
      var launch = 1;
      // "#launch" holds the launch counter. Example: last 5, so this launch is 6; a file last used
      // in launch 3 is deleted (6 - 3 = 3), one used in launch 4 is kept.
      if (_index!.TryGetValue("#launch", out var last))
        launch = last + 1;
      _index["#launch"] = launch;
      _launch = launch;

      foreach (var p in Used)
        _index[Relative(p)] = launch;

      var removed = 0;
      foreach (var path in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
      {
        if (string.Equals(path, IndexPath, StringComparison.OrdinalIgnoreCase))
          continue;
        var key = Relative(path);
        // A file the index does not know is stamped with this launch, so it gets the full three
        // launches before removal.
        if (!_index.TryGetValue(key, out var seen))
        {
          _index[key] = launch;
          continue;
        }
        if (launch - seen >= KeepLaunches)
        {
          // A file that cannot be deleted keeps its entry and is tried again next launch.
          try
          {
            File.Delete(path);
            _index.Remove(key);
            removed++;
          }
          catch { }
        }
      }
      // Only first-level owner folders are removed, and only when empty and not asked for by
      // PathFor this launch, whose caller is yet to write its file there.
      foreach (var dir in Directory.GetDirectories(Root))
      {
        try
        {
          if (Directory.GetFileSystemEntries(dir).Length == 0
              && !Used.Any(p => string.Equals(Path.GetDirectoryName(p), dir, StringComparison.OrdinalIgnoreCase)))
            Directory.Delete(dir);
        }
        catch { }
      }
      // Drops entries for files that no longer exist, whatever removed them.
      var gone = new List<string>();
      foreach (var key in _index.Keys)
        if (key != "#launch" && !File.Exists(Path.Combine(Root, key)))
          gone.Add(key);
      foreach (var key in gone)
        _index.Remove(key);

      SaveIndex();
      // Only when files really leave; on every quiet start this would be a line in the
      // log for nothing.
      if (removed > 0)
        CoreLog.Info("cache: removed " + removed + " file(s) no mod has used in " + KeepLaunches + " launches");
    }
    catch (Exception ex) { CoreLog.Warn("cache clean-up skipped: " + ex.Message); }
  }

  private static void LoadIndex()
  {
    if (_index is not null)
      return;
    _index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    if (!File.Exists(IndexPath))
      return;
    foreach (var line in File.ReadAllLines(IndexPath))
    {
      var tab = line.IndexOf('\t');
      // Each line is "launch<TAB>relative path". Lines without a leading number are skipped.
      if (tab > 0 && int.TryParse(line.Substring(0, tab), out var n))
        _index[line.Substring(tab + 1)] = n;
    }
  }

  private static void SaveIndex()
  {
    var lines = new List<string>();
    foreach (var kv in _index!)
      lines.Add(kv.Value + "\t" + kv.Key);
    Directory.CreateDirectory(Root);
    File.WriteAllLines(IndexPath, lines);
  }

  private static string Relative(string path)
    => Path.GetRelativePath(Root, path);

  private static string Clean(string name)
  {
    // Empty or whitespace names throw. Characters not allowed in file names become '_'.
    if (string.IsNullOrWhiteSpace(name))
      throw new ArgumentException("empty cache name");
    foreach (var c in Path.GetInvalidFileNameChars())
      name = name.Replace(c, '_');
    return name;
  }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace MelsaNex.ModCore;

/// <summary>The assembly that declared a rule: its id, name, version and build fingerprint.</summary>
internal sealed record LobbyMod(string Id, string Name, string Version, string Build = "")
{
    internal string? AssemblyName { get; set; }
}

/// <summary>Resolves a rule's declaring assembly to its plugin identity.</summary>
internal static class LobbyMods
{
    private static readonly Dictionary<string, LobbyMod> Cache = new();

    public static LobbyMod Identify(Assembly assembly)
    {
        string? location = null;
        // Reading Location can throw for some assemblies. The cache key then falls back to the
        // full name.
        try { location = assembly.Location; } catch { }
        string cacheKey = location ?? assembly.FullName ?? "";
        if (Cache.TryGetValue(cacheKey, out var cached)) return cached;

        LobbyMod? found = null;
        string build = Fingerprint(location);
        try
        {
            foreach (PluginInfo info in IL2CPPChainloader.Instance.Plugins.Values)
            {
                // Without a file location no plugin can match, so every entry is skipped.
                if (info?.Metadata == null || location == null) continue;
                // Paths are compared case-insensitively.
                if (string.Equals(info.Location, location, StringComparison.OrdinalIgnoreCase))
                {
                    found = new LobbyMod(info.Metadata.GUID, info.Metadata.Name, info.Metadata.Version?.ToString() ?? "0", build);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobbymods", "lobby rules: could not look the plugin up, using the assembly name: " + ex.Message);
        }

        if (found == null)
        {
            var name = assembly.GetName();
            // With no plugin match, the assembly's simple name serves as both id and name, and a
            // missing version becomes "0".
            found = new LobbyMod(name.Name!, name.Name!, name.Version?.ToString() ?? "0", build);
        }
        // This is set on the cached record, so every rule from this assembly shares it.
        found.AssemblyName = assembly.GetName().Name;
        Cache[cacheKey] = found;
        return found;
    }

    /// <summary>
    /// Identifies a simulation mod and records it: a mod claiming a
    /// math-affecting rule is one, by that act.
    /// </summary>
    public static LobbyMod IdentifySimulation(Assembly assembly)
    {
        var mod = Identify(assembly);
        MarkSimulation(mod);
        return mod;
    }

    private static readonly List<LobbyMod> SimulationMods = new();
    public static IReadOnlyList<LobbyMod> Simulation => SimulationMods;

    public static void MarkSimulation(LobbyMod mod)
    {
        // Contains uses record value equality, so two identical records count as one mod.
        if (mod == null || SimulationMods.Contains(mod)) return;
        SimulationMods.Add(mod);
        LobbyState.PublishMods();
    }

    /// <summary>
    /// The switched-on simulation mods, packed for the lobby: one entry per
    /// mod, as <c>id|version|build</c>. Built on every call rather than
    /// cached, so a flipped switch is always reflected.
    /// </summary>
    public static string DescribeBuilds()
    {
        // The "b1" prefix marks the format and ParseBuilds rejects anything else. Example result:
        // "b1;my.mod|1.2.0|a1b2c3d4e5f6".
        var sb = new StringBuilder("b1");
        foreach (var mod in SimulationMods)
            if (ModSwitches.IsOn(mod.Id))
                sb.Append(';').Append(Clean(mod.Id)).Append('|').Append(Clean(mod.Version)).Append('|').Append(mod.Build);
        return sb.ToString();
    }

    /// <summary>
    /// Separators are replaced so a field cannot split an entry, for example "a|b" becomes "a_b".
    /// </summary>
    public static string Clean(string? s) => (s ?? "").Replace(';', '_').Replace('|', '_');

    /// <summary>id → (version, build).</summary>
    /// <returns>Null if <paramref name="raw"/> is not a <c>b1</c> string.</returns>
    public static Dictionary<string, (string version, string build)>? ParseBuilds(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || !raw.StartsWith("b1")) return null;
        var result = new Dictionary<string, (string version, string build)>();
        // The leading "b1" entry has a single field and fails the length check. When an id
        // repeats, the last entry wins.
        foreach (string entry in raw.Split(';'))
        {
            var p = entry.Split('|');
            if (p.Length == 3 && p[0].Length > 0) result[p[0]] = (p[1], p[2]);
        }
        return result;
    }

    /// <summary>
    /// First bytes of the declaring file's SHA-256.
    ///
    /// <para>Enough to tell two builds apart. Cached through
    /// <see cref="Identify"/>, so it is read once per mod per session.</para>
    /// </summary>
    private static string Fingerprint(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        try
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            byte[] hash = sha.ComputeHash(stream);
            var sb = new StringBuilder(12);
            // Six bytes give twelve hex characters.
            for (int i = 0; i < 6; i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
        catch (Exception ex)
        {
            CoreLog.Once("fingerprint:" + path, "could not fingerprint " + Path.GetFileName(path) + ": " + ex.Message);
            // A failed read yields an empty build, the same as having no path.
            return "";
        }
    }
}

/*
 * Turns dkmesh text or caller arrays into Unity meshes that stay loaded and always carry normals.
 * A load from a file or stream first asks ReadCache for a binary copy whose stored key matches. On
 * a miss it runs Parse, which computes normals, and saves the result with WriteCache. It then
 * hands the arrays to Create, which keeps those normals because their length matches the vertices.
 * ReadCache and WriteCache share one field order, and CacheVersion opens every cache file.
 */
using System;
using System.Globalization;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MelsaNex.ModCore.Tools;

/// <summary>
/// Meshes built at runtime, from the dkmesh text format or from plain arrays.
///
/// Normals are always supplied: when the caller has none, they are computed
/// from the triangles, so lighting works no matter what the source carried.
/// Parsed dkmesh files are cached on disk under a key that changes with the source.
/// </summary>
public static class Meshes
{
    /// <summary>
    /// Written first into every cache file; any other value read back counts as a miss, so raising
    /// it makes every existing cache file parse again.
    /// </summary>
    private const int CacheVersion = 1;

    /// <summary>
    /// The dkmesh text format:
    ///   v x y z u v        one line per vertex
    ///   t i i i            one triangle, by vertex index
    ///   flag x y z yaw     an optional flag position and yaw
    /// Other lines are ignored.
    /// </summary>
    public static Mesh LoadDkmesh(string path,
        out Vector3? flagPosition, out float flagYaw)
    {
        var info = new FileInfo(path);
        // Full path, byte length and write time in ticks: editing or replacing the file changes
        // the key, so a stale cache entry is not used.
        var key = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        var cache = CachePath(path);
        var parsed = ReadCache(cache, key);
        if (parsed == null)
        {
            using (var reader = new StreamReader(path))
            {
                parsed = Parse(reader);
            }
            // Cache write failures are only logged, so the mesh still loads when the cache
            // directory is unwritable.
            WriteCache(cache, key, parsed);
        }
        flagPosition = parsed.Flag;
        flagYaw = parsed.FlagYaw;
        // parsed.N always matches parsed.V in length, so Create keeps these normals rather than
        // computing them again.
        return Create(Path.GetFileNameWithoutExtension(path),
            parsed.V, parsed.UV, parsed.T, parsed.N);
    }

    /// <summary>
    /// Same format, from anywhere a stream opens — pack archives, embedded
    /// resources. Cached only when a `version` is given, keyed by name and
    /// version; without one the mesh is parsed on every load.
    /// </summary>
    public static Mesh LoadDkmesh(string name, Func<Stream> open, string version,
        out Vector3? flagPosition, out float flagYaw)
    {
        if (open == null) throw new ArgumentNullException(nameof(open));
        // A null version means no cache path, so both the read and the write below are skipped.
        var cache = version == null ? null : CachePath("embedded:" + name);
        // The key holds only name and version, so changed stream content with an unchanged version
        // keeps serving the old cached mesh.
        var key = "embedded:" + name + "|" + version;
        var parsed = cache == null ? null : ReadCache(cache, key);
        if (parsed == null)
        {
            // open is called only on a cache miss, and the stream it returns is disposed with the
            // reader.
            using (var reader = new StreamReader(open()))
            {
                parsed = Parse(reader);
            }
            if (cache != null) WriteCache(cache, key, parsed);
        }
        flagPosition = parsed.Flag;
        flagYaw = parsed.FlagYaw;
        return Create(name, parsed.V, parsed.UV, parsed.T, parsed.N);
    }

    /// <summary>Warms the disk cache for the given dkmesh files ahead of their load.</summary>
    public static void Prefetch(params string[] dkmeshPaths)
    {
        // Builds the same paths that the path-based LoadDkmesh reads.
        foreach (var p in dkmeshPaths) DiskCache.Prefetch(CachePath(p));
    }

    /// <summary>Normals computed from the triangles.</summary>
    public static Mesh Create(string name, Vector3[] vertices, Vector2[] uvs, int[] triangles)
    {
        if (vertices == null || triangles == null)
        {
            throw new ArgumentNullException(vertices == null ? nameof(vertices) : nameof(triangles));
        }

        var mesh = new Mesh { name = name ?? "mod-mesh" };
        // Set before triangles are assigned, since a 16-bit index buffer cannot hold indexes above
        // 65535; 70000 vertices selects UInt32.
        mesh.indexFormat = vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = vertices;
        // UVs of any other length are dropped without an error, and the mesh has no UV channel.
        if (uvs != null && uvs.Length == vertices.Length)
        {
            mesh.uv = uvs;
        }
        mesh.triangles = triangles;
        mesh.normals = Normals(vertices, triangles);
        // Keeps Resources.UnloadUnusedAssets from freeing a mesh that no scene object references
        // yet.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    /// <summary>When normals of matching length are supplied the mesh keeps them;
    /// otherwise they are computed from the triangles.</summary>
    public static Mesh Create(string name, Vector3[] vertices, Vector2[] uvs, int[] triangles,
        Vector3[] normals)
    {
        // Missing or mis-sized normals go to the other overload, which does the null checks and
        // computes them.
        if (normals == null || normals.Length != vertices.Length)
        {
            return Create(name, vertices, uvs, triangles);
        }

        var mesh = new Mesh { name = name ?? "mod-mesh" };
        mesh.indexFormat = vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = vertices;
        if (uvs != null && uvs.Length == vertices.Length)
        {
            mesh.uv = uvs;
        }
        mesh.triangles = triangles;
        mesh.normals = normals;
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    private static string CachePath(string source)
    {
        using var sha = System.Security.Cryptography.SHA1.Create();
        // SHA-1 of the full path plus the source, cut to 16 hex characters. Embedded names hash
        // the full path of "x" instead of a real file.
        var hash = Convert.ToHexString(sha.ComputeHash(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(
            source.StartsWith("embedded:") ? "x" : source) + source))).Substring(0, 16);
        // Colons become underscores, so "embedded:crate" yields a file named like
        // "embedded_crate-<hash>.bin".
        return DiskCache.PathFor("meshes", Path.GetFileNameWithoutExtension(
            source.Replace(':', '_')) + "-" + hash + ".bin");
    }

    private static Parsed ReadCache(string path, string key)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(DiskCache.ReadAllBytes(path)));
            // Version and key are checked before any geometry is read, so a changed source costs
            // only these two reads.
            if (reader.ReadInt32() != CacheVersion || reader.ReadString() != key) return null;
            var p = new Parsed();
            // Each vertex is stored as eight floats in the order position, normal, UV, matching
            // WriteCache.
            var n = reader.ReadInt32();
            p.V = new Vector3[n]; p.N = new Vector3[n]; p.UV = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                p.V[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                p.N[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                p.UV[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }
            p.T = new int[reader.ReadInt32()];
            for (int i = 0; i < p.T.Length; i++) p.T[i] = reader.ReadInt32();
            // The flag position is present only when this bool is true, but the yaw is always
            // stored.
            if (reader.ReadBoolean())
                p.Flag = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            p.FlagYaw = reader.ReadSingle();
            return p;
        }
        catch (Exception ex)
        {
            CoreLog.Warn("mesh cache " + path + " unreadable, parsing again: " + ex.Message);
            return null;
        }
    }

    private static void WriteCache(string path, string key, Parsed p)
    {
        try
        {
            using var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable. The writer is disposed first so all its
            // data is flushed before ToArray.
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(CacheVersion);
                writer.Write(key);
                // Assumes N and UV are as long as V, which Parse ensures by adding position and UV
                // together.
                writer.Write(p.V.Length);
                for (int i = 0; i < p.V.Length; i++)
                {
                    writer.Write(p.V[i].x); writer.Write(p.V[i].y); writer.Write(p.V[i].z);
                    writer.Write(p.N[i].x); writer.Write(p.N[i].y); writer.Write(p.N[i].z);
                    writer.Write(p.UV[i].x); writer.Write(p.UV[i].y);
                }
                writer.Write(p.T.Length);
                foreach (var t in p.T) writer.Write(t);
                writer.Write(p.Flag.HasValue);
                if (p.Flag.HasValue) { writer.Write(p.Flag.Value.x); writer.Write(p.Flag.Value.y); writer.Write(p.Flag.Value.z); }
                writer.Write(p.FlagYaw);
            }
            File.WriteAllBytes(path, stream.ToArray());
        }
        catch (Exception ex)
        {
            CoreLog.Warn("mesh cache " + path + " could not be written: " + ex.Message);
        }
    }

    private static Parsed Parse(TextReader reader)
    {
        var culture = CultureInfo.InvariantCulture;
        var vs = new System.Collections.Generic.List<Vector3>();
        var uvs = new System.Collections.Generic.List<Vector2>();
        var tris = new System.Collections.Generic.List<int>();
        Vector3? flag = null;
        var flagYaw = 0f;
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            // Only spaces separate tokens, and runs of them collapse, so a tab-separated line
            // forms a single token and is ignored.
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            switch (p[0])
            {
                case "v":
                    // Short lines are skipped and extra tokens ignored. "v 1 2 3 0.5 1" gives
                    // position (1,2,3) and UV (0.5,1).
                    if (p.Length < 6) continue;
                    // Invariant culture makes "0.5" parse under any locale. A malformed number
                    // throws FormatException out of the load.
                    vs.Add(new Vector3(float.Parse(p[1], culture), float.Parse(p[2], culture), float.Parse(p[3], culture)));
                    uvs.Add(new Vector2(float.Parse(p[4], culture), float.Parse(p[5], culture)));
                    break;
                case "t":
                    if (p.Length < 4) continue;
                    // Indexes are not range-checked here, so one past the vertex count throws when
                    // Normals reads it.
                    tris.Add(int.Parse(p[1], culture)); tris.Add(int.Parse(p[2], culture)); tris.Add(int.Parse(p[3], culture));
                    break;
                case "flag":
                    // A later flag line replaces an earlier one, and without any flag the yaw
                    // stays 0.
                    if (p.Length >= 5)
                    {
                        flag = new Vector3(float.Parse(p[1], culture), float.Parse(p[2], culture), float.Parse(p[3], culture));
                        flagYaw = float.Parse(p[4], culture);
                    }
                    break;
            }
        }
        var v = vs.ToArray(); var t = tris.ToArray();
        return new Parsed
        {
            V = v, UV = uvs.ToArray(), T = t, N = Normals(v, t),
            Flag = flag, FlagYaw = flagYaw,
        };
    }

    /// <summary>
    /// V, N and UV are parallel per vertex, and T holds vertex indexes in groups of three.
    /// </summary>
    private sealed class Parsed
    {
        public Vector3[] V;
        public Vector3[] N;
        public Vector2[] UV;
        public int[] T;
        public Vector3? Flag;
        public float FlagYaw;
    }

    /// <summary>
    /// One shared empty mesh, created on first use and kept loaded, for parts
    /// that have no geometry of their own.
    /// </summary>
    public static Mesh Empty
    {
        get
        {
            // Unity's overloaded equality also treats a destroyed mesh as null, so a destroyed
            // shared mesh is created again.
            if (_empty == null)
            {
                _empty = new Mesh { name = "mod-empty", hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
            return _empty;
        }
    }
    private static Mesh _empty;

    /// <summary>
    /// Area-weighted accumulation of each triangle's normal on its corners,
    /// then normalize shared corners.
    /// </summary>
    private static Vector3[] Normals(Vector3[] v, int[] t)
    {
        var nx = new float[v.Length];
        var ny = new float[v.Length];
        var nz = new float[v.Length];
        // Trailing indexes that do not complete a triangle are ignored.
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            var a = v[t[i]]; var b = v[t[i + 1]]; var c = v[t[i + 2]];
            var ux = b.x - a.x; var uy = b.y - a.y; var uz = b.z - a.z;
            var vx = c.x - a.x; var vy = c.y - a.y; var vz = c.z - a.z;
            // Cross product (b−a)×(c−a), whose length is twice the triangle's area, so larger
            // faces weigh more. For a=(0,0,0), b=(1,0,0), c=(0,0,1) it is (0,−1,0), so the winding
            // order sets the direction.
            var x = uy * vz - uz * vy;
            var y = uz * vx - ux * vz;
            var z = ux * vy - uy * vx;
            for (int k = 0; k < 3; k++)
            {
                var j = t[i + k];
                nx[j] += x; ny[j] += y; nz[j] += z;
            }
        }
        var n = new Vector3[v.Length];
        for (int i = 0; i < n.Length; i++)
        {
            var len = (float)System.Math.Sqrt(nx[i] * nx[i] + ny[i] * ny[i] + nz[i] * nz[i]);
            // Vertices no triangle uses, or whose sums cancel out, get straight up (0,1,0) rather
            // than a division by zero.
            n[i] = len > 0f ? new Vector3(nx[i] / len, ny[i] / len, nz[i] / len)
                            : new Vector3(0f, 1f, 0f);
        }
        return n;
    }
}

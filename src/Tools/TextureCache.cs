using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using UnityEngine;

namespace MelsaNex.ModCore.Tools;

// keeps textures (one or many) in a disk cache, so the same work - an icon, or a
// whole atlas cut out of pictures - is done only once and later read back as raw
// pixels. The file is named by a key made of what the texture is and the size
// and time of its source files.
public static partial class TextureCache
{
    private const Int32 Magic = 1481917261;
    private const Int32 Version = 2;

    public static String Folder => Path.Combine(DiskCache.Root, "textures");

    // a key for 'what is the texture made of' - the source files and their
    // size and time - to be used as the file name and as the 'extra' text
    public static String KeyOfFiles(IEnumerable<String> paths, String extra = null)
    {
        // Paths are used as given, in order; a missing file adds '-', so creating it later changes
        // the key.
        var sb = new StringBuilder(extra ?? "");
        foreach (String path in paths)
        {
            var fi = new FileInfo(path);
            sb.Append('|').Append(path).Append(':');
            if (fi.Exists) sb.Append(fi.Length).Append(':').Append(fi.LastWriteTimeUtc.Ticks);
            else sb.Append('-');
        }
        using var sha = SHA1.Create();
        // The result is 40 uppercase hex characters, usable as a file name.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static String FileOf(String name) => DiskCache.PathFor("textures", name + ".tex");

    // starts reading the files of these textures
    public static void Prefetch(params String[] names)
    {
        foreach (String name in names) DiskCache.Prefetch(FileOf(name));
    }

    // colour of the transparent pixels: in passes, the 3x3 average of the
    // neighbours that already have colour, starting from the visible pixels
    internal static unsafe void BleedColour(Byte* px, Int32 w, Int32 h, Int32 passes)
    {
        var has = new Boolean[w * h];
        // Any alpha above zero counts as a source of colour.
        for (Int32 i = 0; i < w * h; i++) has[i] = px[i * 4 + 3] > 0;
        var fill = new List<Int32>();
        for (Int32 pass = 0; pass < passes; pass++)
        {
            fill.Clear();
            for (Int32 y = 0; y < h; y++)
                for (Int32 x = 0; x < w; x++)
                {
                    Int32 i = y * w + x;
                    if (has[i]) continue;
                    Int32 r = 0, g = 0, b = 0, n = 0;
                    for (Int32 dy = -1; dy <= 1; dy++)
                    {
                        Int32 yy = y + dy;
                        if (yy < 0 || yy >= h) continue;
                        for (Int32 dx = -1; dx <= 1; dx++)
                        {
                            Int32 xx = x + dx;
                            if (xx < 0 || xx >= w) continue;
                            Int32 s = yy * w + xx;
                            if (!has[s]) continue;
                            r += px[s * 4 + 0]; g += px[s * 4 + 1]; b += px[s * 4 + 2]; n++;
                        }
                    }
                    // Pixels with no coloured neighbour wait for a later pass.
                    if (n == 0) continue;
                    px[i * 4 + 0] = (Byte)(r / n);
                    px[i * 4 + 1] = (Byte)(g / n);
                    px[i * 4 + 2] = (Byte)(b / n);
                    fill.Add(i);
                }
            if (fill.Count == 0) break;
            // Marking happens after the scan, so each pass grows the coloured area by exactly one
            // pixel ring, whatever the scan order. A pass that adds nothing ends the loop early.
            foreach (Int32 i in fill) has[i] = true;
        }
    }

    // draws a picture into an RGBA32 pixel block at the given place, cropped to
    // what fits - RGBA32 or ARGB32, read through their raw data
    internal static unsafe void Blit(Texture2D pic, Byte* dst, Int32 dstW, Int32 x, Int32 y, Int32 cw, Int32 ch)
    {
        // ARGB32 raw bytes: A R G B
        Boolean argb = pic.format == TextureFormat.ARGB32;
        // Only these two 4-byte layouts are handled; anything else throws before any pixel is
        // written.
        if (!argb && pic.format != TextureFormat.RGBA32)
            throw new InvalidDataException("picture '" + pic.name + "' is " + pic.format + ", not RGBA32/ARGB32");
        var raw = pic.GetRawTextureData();
        var src = (Byte*)raw.Pointer + 4 * IntPtr.Size;
        Int32 pw = pic.width, ph = pic.height;
        Int32 ox = (cw - pw) / 2, oy = (ch - ph) / 2;
        for (Int32 j = 0; j < ph; j++)
        {
            Int32 cy = oy + j;
            if (cy < 0 || cy >= ch) continue;
            var s = src + j * pw * 4;
            var d = dst + ((y + cy) * dstW + x) * 4;
            for (Int32 i = 0; i < pw; i++)
            {
                Int32 cx = ox + i;
                if (cx < 0 || cx >= cw) continue;
                var sp = s + i * 4;
                var dp = d + cx * 4;
                if (argb) { dp[0] = sp[1]; dp[1] = sp[2]; dp[2] = sp[3]; dp[3] = sp[0]; }
                else { dp[0] = sp[0]; dp[1] = sp[1]; dp[2] = sp[2]; dp[3] = sp[3]; }
            }
        }
        // Keeps the raw array alive while src points into it.
        GC.KeepAlive(raw);
    }
}

/*
 * Builds an extra TextMeshPro sprite asset whose sprites reuse the size and metrics of existing
 * game sprites but show new pictures. AddLike collects game sprites by name from every loaded
 * sprite asset and packs one slot per usable entry into rows of a 4096-wide atlas. When a cache
 * key hits, the atlas comes from TextureCache; otherwise Draw renders it with Fit. Register then
 * builds the asset and appends it to the fallbacks of the default sprite asset, which must already
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using Il2CppInterop.Runtime.InteropTypes.Arrays;

using TMPro;

using UnityEngine;
using UnityEngine.TextCore;
using Object = UnityEngine.Object;

namespace MelsaNex.ModCore.Tools;

public static class TextSprites
{
    /// <summary>
    /// Every atlas is exactly this wide; only its height depends on the packed rows.
    /// </summary>
    private const Int32 MaxAtlasWidth = 4096;

    // A picture to add under a name; given directly or loaded on first use.
    public sealed class Entry
    {
        private Texture2D _picture;
        private readonly Func<Texture2D> _load;

        public Entry(String name, String likeName, Texture2D picture)
        {
            Name = name;
            LikeName = likeName;
            _picture = picture;
        }

        public Entry(String name, String likeName, Func<Texture2D> loadPicture)
        {
            Name = name;
            LikeName = likeName;
            _load = loadPicture;
        }

        public String Name { get; }
        public String LikeName { get; }

        public Texture2D Picture
        {
            get
            {
                // A failed or null load leaves _picture null, so the next read calls the loader
                // again; a successful result is kept.
                if (_picture == null && _load != null)
                    try
                    {
                        _picture = _load();
                    }
                    catch (Exception ex)
                    {
                        CoreLog.Once("textsprite:load:" + Name,
                            "text sprites: picture of '" + Name + "' failed: " + ex.Message);
                    }
                return _picture;
            }
        }
    }

    // copies game sprites and replaces their pictures, into one new sprite atlas
    // which is added as a fallback of the default sprite asset
    //   'name' is the name in the text, 'likeName' the sprite to take
    //   cacheKey makes the atlas cached, see TextureCache.KeyOfFiles
    // Returns the number of sprites added.
    public static Int32 AddLike(String assetName,
        IEnumerable<Entry> entries, String cacheKey = null)
    {
        TMP_SpriteAsset root = TMP_Settings.defaultSpriteAsset;
        if (root == null)
        {
            CoreLog.Warn("text sprites: the game has no default sprite asset yet (call after GameDataLoaded)");
            return 0;
        }

        // the game sprites are searched in all sprite assets, not only in this one
        var sources = new Dictionary<String, (TMP_SpriteAsset asset, TMP_SpriteCharacter sprite)>();
        // When several assets hold a sprite of the same name, the first one met keeps it.
        foreach (TMP_SpriteAsset asset in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>())
        {
            Il2CppSystem.Collections.Generic.List<TMP_SpriteCharacter> table = asset.spriteCharacterTable;
            if (table == null) continue;
            for (Int32 i = 0; i < table.Count; i++)
            {
                TMP_SpriteCharacter sprite = table[i];
                if (sprite?.name != null && !sources.ContainsKey(sprite.name))
                    sources[sprite.name] = (asset, sprite);
            }
        }

        var items = new List<(Entry entry, TMP_SpriteAsset asset, TMP_SpriteCharacter like,
            Int32 x, Int32 y, Int32 w, Int32 h)>();

        // simple shelf packing
        Int32 x = 0, y = 0, rowHeight = 0;
        var names = new HashSet<String>();
        foreach (Entry entry in entries)
        {
            // A later entry whose name was already seen is dropped without a log; the first keeps
            // its slot.
            if (entry?.Name != null && !names.Add(entry.Name)) continue;

            if (entry == null || String.IsNullOrEmpty(entry.Name)
                || !sources.TryGetValue(entry.LikeName ?? "", out var src)
                || src.sprite.glyph == null)
            {
                // Null entries, empty names, and unknown or glyphless likeName sprites are skipped
                // and logged once per name.
                CoreLog.Once("textsprite:skip:" + entry?.Name,
                    "text sprites: skipped '" + entry?.Name + "' (no game sprite '" + entry?.LikeName + "')");
                continue;
            }
            GlyphRect r = src.sprite.glyph.glyphRect;
            // Example: after a 3000-wide slot, a 1500-wide one would pass 4096, so it starts a new
            // row at x 0, with y equal to the first row's height.
            if (x + r.width > MaxAtlasWidth) { x = 0; y += rowHeight; rowHeight = 0; }

            items.Add((entry, src.asset, src.sprite, x, y, r.width, r.height));
            x += r.width;
            rowHeight = Math.Max(rowHeight, r.height);
        }
        if (items.Count == 0) return 0;

        // H is the smallest power of two at least as tall as the packed rows: rows reaching 100
        // give 128.
        Int32 H = 1;
        while (H < y + rowHeight) H <<= 1;  // power-of-two height

        Texture2D atlas = null;
        String texKey = null;
        if (cacheKey != null)
        {
            // The key text holds the game version, atlas size and every entry's name, source
            // sprite and position, so any change to these gives a new key; with no paths,
            // KeyOfFiles just hashes this text.
            var sb = new StringBuilder(cacheKey).Append("|game ").Append(Application.version)
                .Append('|').Append(MaxAtlasWidth).Append('x').Append(H);
            foreach (var item in items)
                sb.Append('|').Append(item.entry.Name)
                  .Append('<').Append(item.entry.LikeName)
                  .Append('@').Append(item.x).Append(',').Append(item.y);
            texKey = TextureCache.KeyOfFiles(Array.Empty<String>(), sb.ToString());
            Texture2D[] hit = TextureCache.Load(assetName, texKey);
            // Only a hit with exactly one texture is used; anything else is redrawn.
            if (hit != null && hit.Length == 1) atlas = hit[0];
        }
        if (atlas == null) atlas = Draw(assetName, items, MaxAtlasWidth, H, texKey);
        return Register(assetName, atlas, items, root, MaxAtlasWidth, H);
    }

    // cuts the picture to the contents of the game sprite, scales it into the same
    // rectangle as that sprite and puts the result into the atlas
    private static unsafe Texture2D Draw(
        String assetName,
        List<(Entry entry, TMP_SpriteAsset asset, TMP_SpriteCharacter like, Int32 x, Int32 y, Int32 w, Int32 h)> items,
        Int32 W, Int32 H,
        String cacheKey)
    {
        // The new array is zero-filled, so slots skipped below stay fully transparent; the byte
        // count is computed as Int64 before the array is made.
        var pixels = new Il2CppStructArray<Byte>((Int64)W * H * 4);
        var sheets = new Dictionary<IntPtr, (Il2CppStructArray<Byte> px, Int32 width, Boolean argb)>();
        // Element data starts after an array header of four pointer sizes, the same offset used
        // for every raw array here.
        var dst = (Byte*)pixels.Pointer + 4 * IntPtr.Size;

        foreach (var (entry, asset, like, x, y, cw, ch) in items)
        {
            Object spriteSheet = asset.spriteSheet;
            if (spriteSheet == null) continue;
            Texture2D sheet = spriteSheet.TryCast<Texture2D>();
            // Entries skipped here keep their slot and are still registered, but show as empty. The
            // sheet is read four bytes a pixel, so only RGBA32/ARGB32 sheets are.
            if (sheet == null || !sheet.isReadable
                || sheet.format != TextureFormat.RGBA32 && sheet.format != TextureFormat.ARGB32) continue;

            // Each sheet's raw data is fetched once and shared by all entries cut from it; the
            // dictionary also keeps it alive while pointers into it are in use.
            if (!sheets.TryGetValue(sheet.Pointer, out var s))
            {
                s = (sheet.GetRawTextureData(), sheet.width, sheet.format == TextureFormat.ARGB32);
                sheets[sheet.Pointer] = s;
            }

            GlyphRect r = like.glyph.glyphRect;
            Texture2D pic = entry.Picture;
            if (pic == null) { CoreLog.Once("textsprite:nopic:" + entry.Name, "text sprites: no picture for '" + entry.Name + "'"); continue; }
            if (!pic.isReadable || pic.format != TextureFormat.RGBA32 && pic.format != TextureFormat.ARGB32)
            {
                CoreLog.Once("textsprite:fmt:" + entry.Name, "text sprites: '" + entry.Name + "' needs a readable RGBA32/ARGB32 texture");
                continue;
            }
            var pixelsOfPic = pic.GetRawTextureData();
            Fit((Byte*)s.px.Pointer + 4 * IntPtr.Size, s.width, s.argb, r.x, r.y, r.width, r.height,
                (Byte*)pixelsOfPic.Pointer + 4 * IntPtr.Size, pic.width, pic.height, pic.format == TextureFormat.ARGB32, dst, W, x, y);
            // Keeps the picture's raw array alive until Fit has finished reading through its
            // pointer.
            GC.KeepAlive(pixelsOfPic);
        }

        var atlas = new Texture2D(W, H, TextureFormat.RGBA32, false)
        {
            name = assetName,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        atlas.LoadRawTextureData(pixels);
        atlas.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Without a cache key the pixels are uploaded and the CPU copy is dropped; with one, the
        // atlas and key go to TextureCache.Save instead.
        if (cacheKey != null)
            TextureCache.Save(assetName, cacheKey, new[] { atlas }, true);
        else
            atlas.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return atlas;
    }

    private static Int32 Register(
        String assetName, Texture2D atlas,
        List<(Entry entry, TMP_SpriteAsset asset, TMP_SpriteCharacter like, Int32 x, Int32 y, Int32 w, Int32 h)> items,
        TMP_SpriteAsset root, Int32 W, Int32 H)
    {
        var sa = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        sa.name = assetName;
        sa.hideFlags = HideFlags.DontUnloadUnusedAsset;
        sa.spriteSheet = atlas;

        // a copy of the game's sprite material, showing the new atlas
        var material = new Material(items[0].asset.material)
        {
            name = assetName,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        // The material comes from the first item's source asset only, so all pictures are drawn
        // with that one shader and its settings, pointed at the atlas.
        material.SetTexture("_MainTex", atlas);
        sa.material = material;

        var glyphs = new Il2CppSystem.Collections.Generic.List<TMP_SpriteGlyph>();
        var chars = new Il2CppSystem.Collections.Generic.List<TMP_SpriteCharacter>();
        for (Int32 i = 0; i < items.Count; i++)
        {
            var (entry, _, like, x, y, w, h) = items[i];
            Glyph g = like.glyph;
            // The glyph index equals its place in the list. Metrics and scale come from the source
            // sprite, so the picture sits and sizes in text like that sprite, while its rectangle
            // is the atlas slot.
            var glyph = new TMP_SpriteGlyph
            {
                index = (UInt32)i,
                metrics = g.metrics,
                glyphRect = new GlyphRect(x, y, w, h),
                scale = g.scale,
                atlasIndex = 0
            };
            // All characters share the code 0xFFFE, so they are reached by name.
            var ch = new TMP_SpriteCharacter(0xFFFE, glyph) { name = entry.Name };
            ch.scale = like.scale;
            glyphs.Add(glyph);
            chars.Add(ch);
        }
        sa.spriteGlyphTable = glyphs;
        sa.spriteCharacterTable = chars;
        sa.m_Version = items[0].asset.m_Version ?? "1.1.0";
        // Builds the asset's name and index lookups from the tables set above.
        sa.UpdateLookupTables();

        // Each call appends one more asset; an existing fallback list is kept.
        root.fallbackSpriteAssets ??= new Il2CppSystem.Collections.Generic.List<TMP_SpriteAsset>();
        root.fallbackSpriteAssets.Add(sa);

        CoreLog.Info("text sprites: '" + assetName + "' with " + items.Count
                     + " pictures (" + W + "x" + H + ") added to '" + root.name + "'");
        return items.Count;
    }

    // source is the sprite's contents, in a rectangle (gx, gy, gw, gh) of the sheet.
    // the contents of the picture are fit inside, keeping the proportions.
    private static unsafe void Fit(
        Byte* sheet, Int32 sheetW, Boolean sheetArgb, Int32 gx, Int32 gy, Int32 gw, Int32 gh,
        Byte* pic, Int32 pw, Int32 ph, Boolean picArgb,
        Byte* dst, Int32 dstW, Int32 dx, Int32 dy)
    {
        // Only the sheet's alpha is read here: it decides where the picture goes, and none of the
        // sheet's colours reach the atlas. Alpha of 8 or less counts as empty.
        const Int32 na = 8;

        // the contents inside the rectangle
        Int32 ax = gw, ay = gh, bx = -1, by = -1;
        // The alpha byte comes first in ARGB32 and last in RGBA32.
        Int32 sa = sheetArgb ? 0 : 3;
        for (Int32 j = 0; j < gh; j++)
            for (Int32 i = 0; i < gw; i++)
                if (sheet[((gy + j) * sheetW + gx + i) * 4 + sa] > na)
                {
                    if (i < ax) ax = i;
                    if (i > bx) bx = i;
                    if (j < ay) ay = j;
                    if (j > by) by = j;
                }
        // A sheet rectangle with no visible pixels uses its whole area as the target.
        if (bx < 0) { ax = 0; ay = 0; bx = gw - 1; by = gh - 1; }

        // the contents inside the picture
        Int32 cx = pw, cy = ph, dxx = -1, dyy = -1;
        Int32 pa = picArgb ? 0 : 3;
        for (Int32 j = 0; j < ph; j++)
            for (Int32 i = 0; i < pw; i++)
                if (pic[(j * pw + i) * 4 + pa] > na)
                {
                    if (i < cx) cx = i;
                    if (i > dxx) dxx = i;
                    if (j < cy) cy = j;
                    if (j > dyy) dyy = j;
                }
        // A fully transparent picture draws nothing, leaving the slot empty.
        if (dxx < 0) return;

        Single sw = bx - ax + 1, sh = by - ay + 1;
        Single cwd = dxx - cx + 1, chd = dyy - cy + 1;
        // Example: sheet contents of 20x10 and picture contents of 40x40 give scale min(0.5, 0.25)
        // = 0.25 and a 10x10 result, offset by ax + 5 and ay + 0, which centres it in the sheet
        // contents.
        Single scale = Math.Min(sw / cwd, sh / chd);
        Single destW = cwd * scale, destH = chd * scale;
        Single offX = ax + (sw - destW) / 2, offY = ay + (sh - destH) / 2;

        // ARGB32 keeps the colour one byte further on
        var picR = picArgb ? 1 : 0;

        for (Int32 j = 0; j < gh; j++)
        {
            for (Int32 i = 0; i < gw; i++)
            {
                Single sx = i + 0.5f, sy = j + 0.5f;
                if (sx < offX || sx > offX + destW || sy < offY || sy > offY + destH)
                    continue;

                // Each destination pixel centre maps back to picture coordinates, minus half a
                // pixel so whole numbers land on picture pixel centres. The four neighbours are
                // then blended bilinearly and clamped at the picture edge.
                Single u = (sx - offX) / scale + cx - 0.5f;
                Single v = (sy - offY) / scale + cy - 0.5f;
                Int32 x0 = Math.Clamp((Int32)Math.Floor(u), 0, pw - 1);
                Int32 y0 = Math.Clamp((Int32)Math.Floor(v), 0, ph - 1);
                Int32 x1 = Math.Min(x0 + 1, pw - 1);
                Int32 y1 = Math.Min(y0 + 1, ph - 1);
                Single fx = Math.Clamp(u - x0, 0f, 1f);
                Single fy = Math.Clamp(v - y0, 0f, 1f);

                Byte* p00 = pic + (y0 * pw + x0) * 4;
                Byte* p10 = pic + (y0 * pw + x1) * 4;
                Byte* p01 = pic + (y1 * pw + x0) * 4;
                Byte* p11 = pic + (y1 * pw + x1) * 4;

                Byte* o = dst + ((dy + j) * dstW + dx + i) * 4;
                for (Int32 c = 0; c < 4; c++)
                {
                    // Output is always RGBA: colour channels read one byte later for ARGB32
                    // pictures, and alpha reads from pa.
                    Int32 src = c == 3 ? pa : c + picR;
                    Single r = (p00[src] * (1f - fx) + p10[src] * fx) * (1f - fy)
                             + (p01[src] * (1f - fx) + p11[src] * fx) * fy;
                    o[c] = (Byte)Math.Clamp((Int32)Math.Round(r), 0, 255);
                }
            }
        }
    }
}

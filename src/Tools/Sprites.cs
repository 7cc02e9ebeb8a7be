/*
 * Loads PNG or JPG files from disk into Unity textures and sprites, and makes a CPU-readable copy
 * of a sprite's region by rendering it through a temporary render texture. Everything created here
 * is flagged DontUnloadUnusedAsset, so it survives unused-asset unloading and stays until it is
 * destroyed.
 */
using System;
using System.IO;

using UnityEngine;

namespace MelsaNex.ModCore.Tools;

public static class Sprites
{
    public static Sprite Load(string path,
        Vector2? pivot = null,
        Single pixelsPerUnit = 100f)
    {
        if (String.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

        Byte[] bytes = File.ReadAllBytes(path);

        // LoadImage resizes this 2x2 starting texture to the decoded image; mipmaps stay off.
        var texture = new Texture2D(2, 2,
            TextureFormat.RGBA32, false)
        {
            name = Path.GetFileNameWithoutExtension(path),
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };

        // True drops the CPU copy after upload; a failed decode destroys the texture before
        // throwing.
        if (!ImageConversion.LoadImage(texture, bytes, true))
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("not a PNG/JPG image: " + path);
        }

        // The rect covers the whole image; at 100 pixels per unit a 200x100 image is 2x1 units,
        // pivoted at its centre by default.
        var sprite = Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height),
            pivot ?? new Vector2(0.5f, 0.5f),
            pixelsPerUnit);
        sprite.name = texture.name;
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    public static Texture2D LoadTexture(string path, Boolean readable)
    {
        if (String.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

        var texture = new Texture2D(2, 2,
            TextureFormat.RGBA32, false)
        {
            name = Path.GetFileNameWithoutExtension(path),
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };

        // readable => keep the CPU pixels; non-readable => upload only
        Byte[] bytes = File.ReadAllBytes(path);
        if (!ImageConversion.LoadImage(texture, bytes, !readable))
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("not a PNG/JPG image: " + path);
        }
        return texture;
    }

    public static Texture2D ReadableCopy(Sprite sprite)
    {
        if (!sprite) throw new ArgumentNullException(nameof(sprite));

        Texture2D source = sprite.texture;
        Rect rect = sprite.textureRect;
        Int32 w = Mathf.RoundToInt(rect.width);
        Int32 h = Mathf.RoundToInt(rect.height);

        var temp = RenderTexture.GetTemporary(w, h, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture previous = RenderTexture.active;
        try
        {
            // Scale and offset select the sprite's region in UV terms: a 32x32 rect at (64, 32) on
            // a 256x128 sheet gives scale (0.125, 0.25) and offset (0.25, 0.25), so a packed
            // sprite yields only its own pixels.
            Graphics.Blit(source, temp,
                new Vector2(rect.width / source.width, rect.height / source.height),
                new Vector2(rect.x / source.width, rect.y / source.height));
            RenderTexture.active = temp;

            var copy = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = sprite.name,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // ReadPixels reads the active render texture, hence the switch above; the copy stays
            // readable.
            copy.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            copy.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return copy;
        }
        finally
        {
            // Runs even when the blit or the read throws.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
        }
    }

    /// <summary>
    /// Loads 00.png up to count-1 from folder, each into the slot of its index; one bad file throws
    /// and no set is returned.
    /// </summary>
    public static Sprite[] LoadPlayerColorSet(String folder, Int32 count = 12)
    {
        var sprites = new Sprite[count];
        for (Int32 i = 0; i < count; i++)
            sprites[i] = Load(Path.Combine(folder, i.ToString("00") + ".png"));
        return sprites;
    }
}

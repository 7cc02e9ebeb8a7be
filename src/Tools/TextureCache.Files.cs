using System;
using System.IO;
using System.Runtime.InteropServices;

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MelsaNex.ModCore.Tools;

// the files of the cache: one per name, headed by the magic number, the version
// and the key, then the count of textures and each texture - its size, format,
// mip levels, filtering and wrapping, and its raw data as the texture holds it
public static partial class TextureCache
{
    // the textures kept under this name for this key, as new textures that are no
    // longer readable - or null when there are none, the file was written for
    // another key or version, or it cannot be read
    public static Texture2D[] Load(String name, String key)
    {
        String path = FileOf(name);
        if (!File.Exists(path)) return null;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(DiskCache.ReadAllBytes(path)));
            // A file of another version or key is not read on; the next Save writes over it.
            if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version || reader.ReadString() != (key ?? "")) return null;
            Int32 count = reader.ReadInt32();
            var textures = new Texture2D[count];
            for (Int32 index = 0; index < count; index++)
            {
                Int32 width = reader.ReadInt32();
                Int32 height = reader.ReadInt32();
                var format = (TextureFormat)reader.ReadInt32();
                Int32 mips = reader.ReadInt32();
                var filter = (FilterMode)reader.ReadInt32();
                var wrap = (TextureWrapMode)reader.ReadInt32();
                Int32 length = reader.ReadInt32();
                Byte[] data = reader.ReadBytes(length);
                // A file cut short is read as no file at all.
                if (data.Length != length) throw new EndOfStreamException("the file ends inside texture " + index);
                var raw = new Il2CppStructArray<Byte>(length);
                Marshal.Copy(data, 0, raw.Pointer + 4 * IntPtr.Size, length);
                var texture = new Texture2D(width, height, format, mips > 1)
                {
                    name = name,
                    filterMode = filter,
                    wrapMode = wrap,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                texture.LoadRawTextureData(raw);
                // The mip levels come from the file, so they are uploaded as they are.
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                textures[index] = texture;
            }
            return textures;
        }
        catch (Exception ex)
        {
            CoreLog.Once("texturecache:" + name, "texture cache: '" + name + "' could not be read and is made again: " + ex.Message);
            return null;
        }
    }

    // writes these textures under this name and key, then uploads them - and lets go
    // of their pixels when asked to. They must be readable when they come in.
    public static unsafe void Save(String name, String key, Texture2D[] textures, Boolean makeNoLongerReadable)
    {
        if (textures == null) return;
        try
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(key ?? "");
                writer.Write(textures.Length);
                foreach (Texture2D texture in textures)
                {
                    var raw = texture.GetRawTextureData();
                    writer.Write(texture.width);
                    writer.Write(texture.height);
                    writer.Write((Int32)texture.format);
                    writer.Write(texture.mipmapCount);
                    writer.Write((Int32)texture.filterMode);
                    writer.Write((Int32)texture.wrapMode);
                    writer.Write(raw.Length);
                    writer.Write(new ReadOnlySpan<Byte>((Byte*)raw.Pointer + 4 * IntPtr.Size, raw.Length));
                    // Keeps the raw array alive while the span points into it.
                    GC.KeepAlive(raw);
                }
            }
            // Written in one go, so a file is never left half made by this launch.
            File.WriteAllBytes(FileOf(name), stream.ToArray());
        }
        catch (Exception ex)
        {
            CoreLog.Once("texturecache:save:" + name, "texture cache: '" + name + "' could not be saved: " + ex.Message);
        }
        // Uploaded whether or not the file was written, so the textures are ready either way.
        foreach (Texture2D texture in textures)
            if (texture != null) texture.Apply(updateMipmaps: false, makeNoLongerReadable: makeNoLongerReadable);
    }
}

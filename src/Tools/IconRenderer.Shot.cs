using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace MelsaNex.ModCore.Tools
{
    public static partial class IconRenderer
    {
        /// <summary>
        ///     One render of the staged copy on a plain background, read back as RGBA bytes of the shot size, four
        ///     per pixel, rows from the bottom.
        /// </summary>
        private static byte[] Shot(Color background)
        {
            // HDRP clears with the camera data's colour; the camera's own is set too, for the same clear either way.
            _camera.backgroundColor = background;
            _hd.backgroundColorHDR = background;
            _camera.targetTexture = _rt;

            // The light is on only for the shot, so it never lights the game's own scene.
            var Previous = RenderTexture.active;
            _light.enabled = true;
            try
            {
                _camera.Render();
                RenderTexture.active = _rt;
                _read.ReadPixels(new Rect(0, 0, _rt.width, _rt.height), 0, 0, false);
            }
            finally
            {
                _light.enabled = false;
                RenderTexture.active = Previous;
            }

            // _read is RGBA32 without mip maps and of the shot size, so its raw data is exactly the shot.
            var Raw = _read.GetRawTextureData();
            var Result = new byte[_rt.width * _rt.height * 4];
            Marshal.Copy(Raw.Pointer + 4 * IntPtr.Size, Result, 0, System.Math.Min(Result.Length, Raw.Length));
            // Keeps the raw array alive until it is copied.
            GC.KeepAlive(Raw);
            return Result;
        }
    }
}

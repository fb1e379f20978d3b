// Stand-in for OpenCV for Unity's Utils bridge: copies a Mat's pixels into a Texture2D of the
// engine stand-in (gray, RGB or RGBA Mats; channel order taken as RGB).
using System;
using System.Runtime.InteropServices;
using OpenCVForUnity.CoreModule;
using UnityEngine;

namespace OpenCVForUnity.UnityUtils
{
    public static class Utils
    {
        /// <summary>
        /// The Mat must have the texture's size. With flip (the default) the Mat's top row becomes
        /// the texture's top row: texture rows run bottom-up.
        /// </summary>
        public static void fastMatToTexture2D(Mat mat, Texture2D texture2D, bool flip = true)
        {
            var m = mat.m;
            if (m.Cols != texture2D.width || m.Rows != texture2D.height)
                throw new ArgumentException("The Mat and the Texture2D must be the same size.");
            if (m.Depth() != 0) throw new ArgumentException("The Mat must be 8-bit (CV_8U).");
            int w = m.Cols, h = m.Rows, cn = m.Channels();
            var pixels = new Color32[w * h];
            var row = new byte[w * cn];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(m.Ptr(y), row, 0, row.Length);
                int ty = flip ? h - 1 - y : y;
                for (int x = 0; x < w; x++)
                {
                    int i = x * cn;
                    pixels[ty * w + x] = cn == 1 ? new Color32(row[i], row[i], row[i], 255)
                        : new Color32(row[i], row[i + 1], row[i + 2], cn == 4 ? row[i + 3] : (byte)255);
                }
            }
            texture2D.SetPixels32(pixels);
        }
    }
}

// Stand-in for the projector's picture: what the canvases show full-screen, read from the UI
// stand-in. The topmost active Image or RawImage whose RectTransform fills the screen wins; black
// when there is none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using CvMat = OpenCvSharp.Mat;

namespace CameraWall
{
    internal static class ScreenPicture
    {
        public static CvMat Capture()
        {
            var screen = new CvMat(Screen.height, Screen.width, OpenCvSharp.MatType.CV_8UC3, OpenCvSharp.Scalar.All(0));
            List<GameObject> created = EngineLoop.AllGameObjects().ToList();
            Graphic top = UnityEngine.Object.FindObjectsOfType<Graphic>()
                .Where(g => (g is Image || g is RawImage) && g.color.a > 0 && FillsScreen(g.transform))
                .OrderBy(g => DrawOrder(g, created), Comparer<List<int>>.Create(CompareOrder))
                .LastOrDefault();
            if (top == null) return screen;
            Texture2D texture = top is RawImage raw ? raw.texture as Texture2D : ((Image)top).sprite?.texture;
            if (texture != null)
            {
                using CvMat picture = ToBgr(texture);
                OpenCvSharp.Cv2.Resize(picture, screen, screen.Size());
            }
            else
            {
                screen.SetTo(OpenCvSharp.Scalar.All(255));
            }
            Color c = top.color;
            OpenCvSharp.Cv2.Multiply(screen, new OpenCvSharp.Scalar(c.b, c.g, c.r), screen);
            return screen;
        }

        // Every RectTransform up to the canvas (the topmost RectTransform) stretches over its parent.
        private static bool FillsScreen(Transform t)
        {
            if (!(t is RectTransform)) return false;
            for (; t.parent is RectTransform; t = t.parent)
            {
                var r = (RectTransform)t;
                if (r.anchorMin != Vector2.zero || r.anchorMax != Vector2.one || r.sizeDelta != Vector2.zero || r.anchoredPosition != Vector2.zero) return false;
            }
            return true;
        }

        // Canvases in creation order, then children after their parent and later siblings on top.
        private static List<int> DrawOrder(Graphic g, List<GameObject> created)
        {
            var order = new List<int>();
            Transform t = g.transform;
            for (; t.parent != null; t = t.parent) order.Insert(0, t.GetSiblingIndex());
            order.Insert(0, created.IndexOf(t.gameObject));
            return order;
        }

        private static int CompareOrder(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return a.Count.CompareTo(b.Count);
        }

        private static CvMat ToBgr(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            GCHandle pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                using var rgba = CvMat.FromPixelData(texture.height, texture.width, OpenCvSharp.MatType.CV_8UC4, pinned.AddrOfPinnedObject());
                using var flipped = new CvMat();
                OpenCvSharp.Cv2.Flip(rgba, flipped, OpenCvSharp.FlipMode.X);
                var bgr = new CvMat();
                OpenCvSharp.Cv2.CvtColor(flipped, bgr, OpenCvSharp.ColorConversionCodes.RGBA2BGR);
                return bgr;
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}

// Stand-in for the projector's picture: what the canvases show, read from the UI stand-in. The
// topmost active Image or RawImage that fills the screen (black when there is none) and every one
// drawn above it, each in its rect (anchors, size, pivot and anchored position within its parent's
// rect, plus its local position: canvas units are screen pixels), blended by its alpha.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using CvMat = OpenCvSharp.Mat;
using CvRect = OpenCvSharp.Rect;

namespace CameraWall
{
    internal static class ScreenPicture
    {
        public static CvMat Capture()
        {
            var screen = new CvMat(Screen.height, Screen.width, OpenCvSharp.MatType.CV_8UC3, OpenCvSharp.Scalar.All(0));
            var full = new CvRect(0, 0, Screen.width, Screen.height);
            List<GameObject> created = EngineLoop.AllGameObjects().ToList();
            List<(Graphic graphic, CvRect rect)> shown = UnityEngine.Object.FindObjectsOfType<Graphic>()
                .Where(g => (g is Image || g is RawImage) && g.color.a > 0 && g.transform is RectTransform)
                .OrderBy(g => DrawOrder(g, created), Comparer<List<int>>.Create(CompareOrder))
                .Select(g => (g, ScreenRect((RectTransform)g.transform)))
                .ToList();
            int bottom = shown.FindLastIndex(s => s.rect == full);
            foreach (var (graphic, rect) in shown.Skip(Math.Max(bottom, 0))) Paint(screen, graphic, rect);
            return screen;
        }

        // The rect in image pixels (top row first); the canvas (the topmost RectTransform) fills the screen.
        private static CvRect ScreenRect(RectTransform r)
        {
            if (!(r.parent is RectTransform parent)) return new CvRect(0, 0, Screen.width, Screen.height);
            CvRect p = ScreenRect(parent);
            float width = (r.anchorMax.x - r.anchorMin.x) * p.Width + r.sizeDelta.x;
            float height = (r.anchorMax.y - r.anchorMin.y) * p.Height + r.sizeDelta.y;
            // The pivot, measured from the parent's bottom-left corner.
            float pivotX = Mathf.Lerp(r.anchorMin.x, r.anchorMax.x, r.pivot.x) * p.Width + r.anchoredPosition.x + r.localPosition.x;
            float pivotY = Mathf.Lerp(r.anchorMin.y, r.anchorMax.y, r.pivot.y) * p.Height + r.anchoredPosition.y + r.localPosition.y;
            return new CvRect(p.X + (int)Math.Round(pivotX - width * r.pivot.x), p.Bottom - (int)Math.Round(pivotY + height * (1 - r.pivot.y)),
                (int)Math.Round(width), (int)Math.Round(height));
        }

        // The graphic's texture (white without one) times its colour, over what is below by its alpha.
        private static void Paint(CvMat screen, Graphic g, CvRect rect)
        {
            CvRect visible = rect & new CvRect(0, 0, screen.Cols, screen.Rows);
            if (visible.Width <= 0 || visible.Height <= 0) return;
            Texture2D texture = g is RawImage raw ? raw.texture as Texture2D : ((Image)g).sprite?.texture;
            using var picture = new CvMat(rect.Height, rect.Width, OpenCvSharp.MatType.CV_8UC4, OpenCvSharp.Scalar.All(255));
            if (texture != null)
            {
                using CvMat bgra = ToBgra(texture);
                OpenCvSharp.Cv2.Resize(bgra, picture, picture.Size());
            }
            Color c = g.color;
            using var part = new CvMat(picture, new CvRect(visible.X - rect.X, visible.Y - rect.Y, visible.Width, visible.Height));
            using var target = new CvMat(screen, visible);
            using var colour = new CvMat();
            OpenCvSharp.Cv2.CvtColor(part, colour, OpenCvSharp.ColorConversionCodes.BGRA2BGR);
            OpenCvSharp.Cv2.Multiply(colour, new OpenCvSharp.Scalar(c.b, c.g, c.r), colour);
            if (c.a >= 1 && (texture == null || texture.format == TextureFormat.RGB24))
            {
                colour.CopyTo(target);
                return;
            }
            using var alpha = new CvMat();
            OpenCvSharp.Cv2.ExtractChannel(part, alpha, 3);
            using var weight = new CvMat();
            alpha.ConvertTo(weight, OpenCvSharp.MatType.CV_32F, c.a / 255.0);
            using var rest = new CvMat();
            OpenCvSharp.Cv2.Subtract(OpenCvSharp.Scalar.All(1), weight, rest);
            using var below = target.Clone();
            OpenCvSharp.Cv2.BlendLinear(colour, below, weight, rest, target);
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

        private static CvMat ToBgra(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            GCHandle pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                using var rgba = CvMat.FromPixelData(texture.height, texture.width, OpenCvSharp.MatType.CV_8UC4, pinned.AddrOfPinnedObject());
                using var flipped = new CvMat();
                OpenCvSharp.Cv2.Flip(rgba, flipped, OpenCvSharp.FlipMode.X);
                var bgra = new CvMat();
                OpenCvSharp.Cv2.CvtColor(flipped, bgra, OpenCvSharp.ColorConversionCodes.RGBA2BGRA);
                return bgra;
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}

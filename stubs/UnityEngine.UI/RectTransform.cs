// Stand-in for the engine's RectTransform: the Transform of a UI object, with its anchors, pivot,
// position against the anchors and size. A GameObject made with typeof(RectTransform) gets one
// as its transform.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    /// <summary>Marks a UI object that the canvas draws; it holds nothing here.</summary>
    public class CanvasRenderer : Component { }
}

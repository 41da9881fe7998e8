// Stand-in for Unity's geometry and UI types (the engine the game runs on): Vector2, Vector3, Rect,
// Bounds, Color, Mathf, Screen, RectTransform, CanvasRenderer and UI.Image. A RectTransform's screen
// position follows its parents: its pivot sits at its anchor point in the parent's rect, moved by
// anchoredPosition; a root RectTransform's pivot sits at its anchoredPosition on screen.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static implicit operator Vector2(Vector3 value) { return new Vector2(value.x, value.y); }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax)
        {
            return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 min { get { return new Vector3(center.x - size.x / 2f, center.y - size.y / 2f, center.z - size.z / 2f); } }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        /// <summary>
        /// With no values these throw from LINQ, while Unity's Mathf.Min and Mathf.Max return 0.
        /// </summary>
        public static float Min(params float[] values) { return System.Linq.Enumerable.Min(values); }
        public static float Max(params float[] values) { return System.Linq.Enumerable.Max(values); }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 here, while Unity reports the size of the current
        /// window or display.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The rect in local space, around the pivot.</summary>
        public Rect rect
        {
            // The size comes from sizeDelta alone, and the anchors play no part. In Unity a
            // stretched rect also adds the parent's size times the gap between anchorMin and
            // anchorMax, so the two agree only when the anchors coincide, as they do by default.
            get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
        }

        /// <summary>Where the pivot is on screen.</summary>
        internal Vector2 ScreenPosition
        {
            get
            {
                RectTransform parentRect = parent as RectTransform;
                if (parentRect == null) return anchoredPosition;
                Rect area = parentRect.rect;
                Vector2 anchor = new Vector2(area.xMin + area.width * anchorMin.x, area.yMin + area.height * anchorMin.y);
                return parentRect.ScreenPosition + anchor + anchoredPosition;
            }
        }
    }

    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }
}

// Stand-in for the engine's UI: canvases, rect transforms, screen, the immediate-mode GUI
// styles, UI images and the text library's components. Plain holders; nothing draws. The screen
// is 1920x1080 and a screen-space canvas maps world x/y to screen points one to one.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }
    public enum FontStyle { Bold = 1 }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity projects the point through the camera into pixels, but here the point comes back
        /// unchanged.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, around the position.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // Unity's corners follow the rect's real size, rotation and scale. These use only the
            // position, the pivot and sizeDelta, so the default 100x100 rect with pivot 0.5 at the
            // origin spans (-50,-50) to (50,50).
            Vector3 p = position;
            Vector3 min = p - new Vector3(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y, 0f);
            Vector3 max = min + new Vector3(sizeDelta.x, sizeDelta.y, 0f);
            corners[0] = min;
            corners[1] = new Vector3(min.x, max.y, p.z);
            corners[2] = max;
            corners[3] = new Vector3(max.x, min.y, p.z);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? cam.WorldToScreenPoint(worldPoint) : worldPoint;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual void SetAllDirty() { }
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TMP_InputField : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}

// Stand-in for the host engine (UnityEngine): immediate-mode GUI state, fonts, canvases, the UI graphic base classes
// with a vertex helper that keeps what is added, and the active scene. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, Repaint = 7 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill }
    public enum TextClipping { Overflow, Clip }
    public enum RenderMode { ScreenSpaceOverlay }

    // Host entry: set Event.current around OnGUI calls; it is a Repaint event by default.
    public sealed class Event
    {
        /// <summary>
        /// Outside OnGUI Unity gives null here, but this stub holds a Repaint event until the host
        /// part replaces it.
        /// </summary>
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname, fontSize = size };
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        /// <summary>
        /// This constructor is internal here, so plug-in code cannot call new GUIStyle(). Unity
        /// allows that call through a public parameterless constructor.
        /// </summary>
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true, normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    // Immediate-mode GUI: keeps its state; draws nothing.
    public static class GUI
    {
        static GUISkin defaultSkin;
        static int groups;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin => defaultSkin != null ? defaultSkin : (defaultSkin = new GUISkin { name = "GameSkin" });
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        public static void BeginGroup(Rect position) => groups++;
        public static void EndGroup()
        {
            if (groups == 0) Debug.LogError("You are popping more GUIClips than you are pushing. Make sure they are balanced.");
            else groups--;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        // Intersects the screen point's ray with the rect's plane; without a camera (overlay canvases) the ray runs
        // along +Z from the screen point.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(normal, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            if (distance < 0f) return false;
            worldPoint = ray.GetPoint(distance);
            return true;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    internal struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        internal Vector2 uv0;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    // Keeps the vertices and indices added, in order.
    public class VertexHelper
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indexList = new List<int>();
        public void Clear() { verts.Clear(); indexList.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { indexList.Add(idx0); indexList.Add(idx1); indexList.Add(idx2); }
    }

    public abstract class Graphic : EventSystems.UIBehaviour
    {
        static Material defaultMaterial;
        public static Material defaultGraphicMaterial =>
            defaultMaterial != null ? defaultMaterial : (defaultMaterial = new Material(Shader.Registered("UI/Default") ?? Shader.Register("UI/Default")) { name = "Default UI Material" });
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        /// <summary>
        /// The body is empty, so the graphic is never marked for rebuild and no call in this stub
        /// reaches OnPopulateMesh. In Unity this method schedules a canvas rebuild that regenerates
        /// the mesh through OnPopulateMesh.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        /// <summary>
        /// This only clears the helper, while Unity's Graphic fills it with a quad covering the
        /// rect in the graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand }
        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
    }

    // Host entry: LoadScene makes a new active scene (a new handle); objects are neither loaded nor unloaded here.
    public static class SceneManager
    {
        static int lastHandle = 1;
        static Scene active = new Scene(lastHandle, "title");
        /// <summary>
        /// Returns the scene held in active, built with handle 1 and name "title". Unity returns
        /// whichever scene is currently active.
        /// </summary>
        public static Scene GetActiveScene() => active;
    }
}

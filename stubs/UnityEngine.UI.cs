// Stand-in for the engine's user interface: the immediate-mode GUI called from OnGUI (it records the text drawn each
// frame in GUI.FrameText), the uGUI components (UnityEngine.UI, EventSystems) and TMPro's input field. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, ScrollWheel = 6, Repaint = 7, Used = 12 }
    public enum ScaleMode { StretchToFill = 0 }
    public enum FontStyle { Bold = 1 }
    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4 }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class Event
    {
        static Event cur = new Event();
        static bool fresh;
        // An event set from outside is delivered in the next frame's OnGUI; otherwise each frame makes one from Input.
        public static Event current { get => cur; set { cur = value ?? new Event(); fresh = true; } }
        public EventType type { get; set; } = EventType.Repaint;
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;

        static Vector2 lastMouse;
        internal static void BeginFrame()
        {
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (!fresh)
            {
                var e = new Event { mousePosition = mouse, delta = mouse - lastMouse };
                for (int b = 0; b < 3 && e.type == EventType.Repaint; b++)
                {
                    if (Input.GetMouseButtonDown(b)) { e.type = EventType.MouseDown; e.button = b; }
                    else if (Input.GetMouseButtonUp(b)) { e.type = EventType.MouseUp; e.button = b; }
                }
                if (e.type == EventType.Repaint && Input.mouseScrollDelta != Vector2.zero) { e.type = EventType.ScrollWheel; e.delta = new Vector2(Input.mouseScrollDelta.x, -Input.mouseScrollDelta.y); }
                for (int b = 0; b < 3 && e.type == EventType.Repaint; b++)
                    if (Input.GetMouseButton(b) && e.delta != Vector2.zero) { e.type = EventType.MouseDrag; e.button = b; }
                cur = e;
            }
            fresh = false;
            lastMouse = mouse;
        }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
    }

    public class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
    }

    public static class GUI
    {
        public static List<string> FrameText { get; } = new List<string>();
        static readonly Stack<Rect> groups = new Stack<Rect>();
        static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => defaultSkin ? defaultSkin : defaultSkin = new GUISkin { name = "GameSkin" }; set => defaultSkin = value; }

        // Each frame starts with a clean state, as the engine's GUI does before the OnGUI calls.
        public static void BeginFrame()
        {
            FrameText.Clear(); groups.Clear();
            color = Color.white; enabled = true; depth = 0; matrix = Matrix4x4.identity;
            Event.BeginFrame();
        }

        static void Text(string text) { if (!string.IsNullOrEmpty(text)) FrameText.Add(text); }
        public static void Label(Rect position, string text) => Text(text);
        public static void Label(Rect position, string text, GUIStyle style) => Text(text);
        public static void Box(Rect position, string text) => Text(text);
        public static void Box(Rect position, string text, GUIStyle style) => Text(text);
        // A click is a left mouse-down inside the rect while the GUI is enabled; the event is used.
        public static bool Button(Rect position, string text)
        {
            Text(text);
            var e = Event.current;
            // Unity's GUI.Button returns true only when a left press that began on the button is
            // released over it. This stub returns true on the mouse-down frame itself and uses
            // that event.
            if (!enabled || e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        // Inside a group, positions and the mouse are relative to the group's corner.
        public static void BeginGroup(Rect position)
        {
            groups.Push(position);
            Event.current.mousePosition -= position.position;
        }
        public static void EndGroup()
        {
            if (groups.Count == 0) throw new ArgumentException("EndGroup called without a matching BeginGroup");
            Event.current.mousePosition += groups.Pop().position;
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public EventSystem() { systems.Add(this); }
        // The first live, enabled event system; setting one puts it first.
        public static EventSystem current
        {
            get { systems.RemoveAll(s => !s); return systems.FirstOrDefault(s => s.isActiveAndEnabled); }
            set { if (!value) return; systems.Remove(value); systems.Insert(0, value); }
        }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Unity's EventSystem.SetSelectedGameObject also sends deselect and select events to the
        /// old and new objects. This stub only stores the object.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    // Vertices and triangles that a graphic fills in OnPopulateMesh.
    [Serializable]
    public class VertexHelper : IDisposable
    {
        internal readonly List<Vector3> positions = new List<Vector3>();
        internal readonly List<Color32> colors = new List<Color32>();
        internal readonly List<Vector2> uvs = new List<Vector2>();
        internal readonly List<int> indices = new List<int>();
        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { positions.Add(position); colors.Add(color); uvs.Add(uv0); }
        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            // Unity's VertexHelper.AddTriangle adds the indices without checking them. This stub
            // throws ArgumentOutOfRangeException for any index with no vertex, naming idx0
            // whichever index failed.
            foreach (int i in new[] { idx0, idx1, idx2 }) if (i < 0 || i >= positions.Count) throw new ArgumentOutOfRangeException(nameof(idx0), "Triangle index " + i + " has no vertex");
            indices.Add(idx0); indices.Add(idx1); indices.Add(idx2);
        }
        public void Dispose() => Clear();
    }

    // A graphic keeps its mesh: it is rebuilt through OnPopulateMesh after a change, once per frame like the engine's canvas.
    public abstract class Graphic : UIBehaviour
    {
        internal readonly VertexHelper mesh = new VertexHelper();
        internal bool verticesDirty = true;
        Color colorV = Color.white;
        public virtual Color color { get => colorV; set { colorV = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => GetComponent<RectTransform>();
        public virtual void SetVerticesDirty() => verticesDirty = true;
        internal void Rebuild()
        {
            verticesDirty = false;
            mesh.Clear();
            OnPopulateMesh(mesh);
        }
        void LateUpdate() { if (verticesDirty) Rebuild(); }
        // The engine's default: one quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rt = rectTransform; if (!rt) return;
            var r = rt.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        Sprite spriteV;
        public Sprite sprite { get => spriteV; set { spriteV = value; SetVerticesDirty(); } }
        public override Texture mainTexture => spriteV ? spriteV.texture : base.mainTexture;
    }

    public class Text : MaskableGraphic
    {
        string textV = "";
        public string text { get => textV; set { textV = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class Selectable : UIBehaviour { }
    public class InputField : Selectable { }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable { }
}

// Stand-in for Unity's uGUI (not Unity's code): graphics and their meshes. At the end of each frame
// the engine calls RebuildDirty, which has every shown graphic whose vertices are dirty fill its
// mesh through OnPopulateMesh, as a renderer would.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;

        /// <summary>A white vertex at the origin.</summary>
        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, color = new Color32(255, 255, 255, 255) };
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        // Counts the RebuildDirty passes.
        private static int pass;

        private Color colorValue = Color.white;
        private bool raycastTargetValue = true;
        private bool dirty = true;
        private int shownPass = -1;     // last pass that found this graphic shown
        private Rect builtRect;
        internal VertexHelper mesh;     // the vertices of the last build

        public virtual Color color
        {
            get { return colorValue; }
            set
            {
                if (colorValue.Equals(value)) return;
                colorValue = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get { return raycastTargetValue; }
            set { raycastTargetValue = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public Rect GetPixelAdjustedRect()
        {
            RectTransform rt = rectTransform;
            return rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>The mesh is built again at the end of the frame.</summary>
        public virtual void SetVerticesDirty()
        {
            dirty = true;
        }

        /// <summary>Fills vh with the graphic's vertices: by default one quad over the rect.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new UIVertex { position = new Vector3(r.xMin, r.yMin), color = c });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMin, r.yMax), color = c });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMax, r.yMax), color = c });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMax, r.yMin), color = c });
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Builds the mesh of every shown graphic that is dirty, was hidden at the last pass, or
        /// whose rect changed since its last build.
        /// </summary>
        internal static void RebuildDirty()
        {
            pass++;
            foreach (Graphic g in FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (!g.ActiveAndEnabled) continue;
                Rect r = g.GetPixelAdjustedRect();
                bool shownBefore = g.shownPass == pass - 1;
                g.shownPass = pass;
                if (!g.dirty && shownBefore && r.Equals(g.builtRect)) continue;
                g.dirty = false;
                g.builtRect = r;
                if (g.mesh == null) g.mesh = new VertexHelper();
                try
                {
                    g.OnPopulateMesh(g.mesh);
                }
                catch (Exception e)
                {
                    Engine.LogException(e, g.GetType().FullName + ".OnPopulateMesh");
                }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
        }

        private Sprite spriteValue;
        private Type typeValue;

        internal Image()
        {
        }

        public Sprite sprite
        {
            get { return spriteValue; }
            set
            {
                spriteValue = value;
                SetVerticesDirty();
            }
        }

        public Type type
        {
            get { return typeValue; }
            set
            {
                typeValue = value;
                SetVerticesDirty();
            }
        }
    }

    /// <summary>A text outline effect: a plain holder of its colour and distance.</summary>
    public class Outline : UIBehaviour
    {
        internal Outline()
        {
        }

        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class VertexHelper
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        internal VertexHelper()
        {
        }

        public int currentVertCount
        {
            get { return vertices.Count; }
        }

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(UIVertex v)
        {
            vertices.Add(v);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            vertices.Add(new UIVertex { position = position, color = color });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }
}

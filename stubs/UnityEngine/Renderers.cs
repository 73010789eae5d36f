// Stand-in for the Unity engine (not Unity's code): renderers, meshes, materials, cameras, text
// meshes, fonts, textures and sprites. Nothing is drawn; they hold what the code sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool enabledField = true;

        internal Renderer()
        {
        }

        public bool enabled
        {
            get { return enabledField; }
            set { enabledField = value; }
        }

        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>World-space box of what it draws: the mesh or the text, scaled; empty while not drawn.</summary>
        public Bounds bounds
        {
            get
            {
                if (!enabledField || gameObject == null || !gameObject.activeInHierarchy) return new Bounds(transform.position, Vector3.zero);
                Vector3 size = Vector3.zero;
                TextMesh tm = GetComponent<TextMesh>();
                MeshFilter mf = GetComponent<MeshFilter>();
                if (tm != null) size = tm.LocalSize;
                else if (mf != null && mf.sharedMesh != null) size = mf.sharedMesh.boundsField.size;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal MeshRenderer()
        {
        }
    }

    public class MeshFilter : Component
    {
        internal MeshFilter()
        {
        }

        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private int[] tris = new int[0];
        internal Bounds boundsField;
        internal bool dynamic;

        public Mesh()
        {
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public int[] triangles
        {
            get { return (int[])tris.Clone(); }
            set { tris = value == null ? new int[0] : (int[])value.Clone(); }
        }

        public void Clear()
        {
            verts = new Vector3[0];
            tris = new int[0];
        }

        public void MarkDynamic()
        {
            dynamic = true;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { boundsField = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            boundsField = new Bounds((min + max) / 2f, max - min);
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        internal Material()
        {
        }

        /// <summary>
        /// Only the name and colours are copied, as colours are all a Material holds here; Unity
        /// copies the shader and every property.
        /// </summary>
        public Material(Material source)
        {
            if ((object)source == null) return;
            name = source.name;
            foreach (KeyValuePair<string, Color> kv in source.colors) colors[kv.Key] = kv.Value;
        }

        /// <summary>The main colour ("_Color").</summary>
        public Color color
        {
            get { Color c; return colors.TryGetValue("_Color", out c) ? c : Color.white; }
            set { colors["_Color"] = value; }
        }

        /// <summary>
        /// True only for names that were given a colour here; Unity answers from the shader's
        /// property list, whether the property was set or not.
        /// </summary>
        public bool HasProperty(string name)
        {
            return name != null && colors.ContainsKey(name);
        }

        public void SetColor(string name, Color value)
        {
            if (name != null) colors[name] = value;
        }

        private static readonly Regex ColorLine = new Regex(
            @"^\s*-\s*(\w+)\s*:\s*\{\s*r:\s*([-\d.eE]+)\s*,\s*g:\s*([-\d.eE]+)\s*,\s*b:\s*([-\d.eE]+)\s*,\s*a:\s*([-\d.eE]+)\s*\}");

        /// <summary>Reads the colour properties ("- _Name: {r: .., g: .., b: .., a: ..}") of a .mat file.</summary>
        internal static Material FromFile(string file, string name)
        {
            var m = new Material { name = name };
            foreach (string line in File.ReadAllLines(file))
            {
                Match x = ColorLine.Match(line);
                if (!x.Success) continue;
                m.colors[x.Groups[1].Value] = new Color(F(x.Groups[2].Value), F(x.Groups[3].Value), F(x.Groups[4].Value), F(x.Groups[5].Value));
            }
            return m;
        }

        private static float F(string s)
        {
            float f;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f;
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
    }

    public class Camera : Behaviour
    {
        internal Camera()
        {
        }

        /// <summary>The first enabled camera tagged "MainCamera" on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Object o in Engine.FindActive(typeof(Camera)))
                {
                    var cam = (Camera)o;
                    if (cam.enabled && cam.gameObject.tag == "MainCamera") return cam;
                }
                return null;
            }
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>Width over height of the part of the screen it draws to.</summary>
        public float aspect
        {
            // Read-only here; Unity's aspect can also be set.
            get
            {
                Rect r = rect;
                float h = Screen.height * r.height;
                return h <= 0f ? 1f : Screen.width * r.width / h;
            }
        }
    }

    /// <summary>
    /// Unity's TextAlignment also has Right.
    /// </summary>
    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
    }

    public class TextMesh : Component
    {
        internal TextMesh()
        {
        }

        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;

        // Unscaled size of the text: glyph advances in pixels at fontSize, a tenth of a unit per
        // pixel at characterSize 1.
        internal Vector3 LocalSize
        {
            get
            {
                int size = fontSize > 0 ? fontSize : Font.DefaultSize;
                string[] lines = (text ?? "").Split('\n');
                float widest = 0f;
                foreach (string line in lines)
                {
                    float w = 0f;
                    foreach (char c in line) w += Font.Advance(c, size);
                    widest = Math.Max(widest, w);
                }
                float unit = 0.1f * characterSize;
                return new Vector3(widest * unit, lines.Length * size * 1.15f * unit, 0f);
            }
        }
    }

    public class Font : Object
    {
        internal const int DefaultSize = 14;
        private Material materialField;

        internal Font()
        {
        }

        /// <summary>The material text in this font is drawn with.</summary>
        public Material material
        {
            get
            {
                if (materialField == null) materialField = new Material { name = "Font Material" };
                return materialField;
            }
        }

        /// <summary>
        /// Always true with an estimated advance, even for characters never requested; Unity
        /// returns false until RequestCharactersInTexture has put the character in the font
        /// texture, which the empty method below never does.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = new CharacterInfo { advanceField = (int)Math.Round(Advance(ch, size > 0 ? size : DefaultSize)) };
            return true;
        }

        public void RequestCharactersInTexture(string characters, int size)
        {
        }

        /// <summary>Rough glyph advance in pixels at a font size: narrow, wide and average characters.</summary>
        internal static float Advance(char c, int size)
        {
            float f;
            if (c == ' ') f = 0.28f;
            else if ("il.,:;!|'`".IndexOf(c) >= 0) f = 0.28f;
            else if ("fjrt()[]{}1-\"".IndexOf(c) >= 0) f = 0.4f;
            else if ("MWmw@%".IndexOf(c) >= 0) f = 0.85f;
            else if (char.IsUpper(c)) f = 0.66f;
            else if (c > 0x2E80) f = 1f;
            else f = 0.55f;
            return f * size;
        }
    }

    public struct CharacterInfo
    {
        internal int advanceField;

        public int advance
        {
            get { return advanceField; }
        }
    }

    public class Texture2D : Object
    {
        internal readonly int width, height;
        internal readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            pixels = new Color[this.width * this.height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        /// <summary>
        /// Does nothing; Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply()
        {
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
    }

    public class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot;
        internal float pixelsPerUnit;
        internal Vector4 border;

        private Sprite()
        {
        }

        /// <summary>
        /// extrude and meshType are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }
}

// Stand-in for the Unity engine and uGUI (not Unity's code): the canvas and its companions, plain
// holders of what the game sets. Every canvas here is the 1920x1080 reference screen.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
    }

    public class Canvas : Behaviour
    {
        internal Canvas()
        {
        }

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }

        /// <summary>Layout here is always up to date, so there is nothing to do.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
        }

        internal CanvasScaler()
        {
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour
    {
        internal GraphicRaycaster()
        {
        }
    }

    public class RectMask2D : UIBehaviour
    {
        internal RectMask2D()
        {
        }
    }
}

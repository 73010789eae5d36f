// Stand-in for Unity's uGUI (not Unity's code): layout components. They hold what the game sets;
// the preferred width of a horizontal group is the sum of its shown children's, and a content size
// fitter takes its text's preferred height when the layout is rebuilt.
namespace UnityEngine.UI
{
    public class LayoutElement : EventSystems.UIBehaviour
    {
        internal LayoutElement()
        {
        }

        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        internal LayoutGroup()
        {
        }

        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        internal HorizontalOrVerticalLayoutGroup()
        {
        }

        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal HorizontalLayoutGroup()
        {
        }
    }

    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize,
        }

        internal ContentSizeFitter()
        {
        }

        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Sizes every content size fitter under layoutRoot (itself included) to its content.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            foreach (ContentSizeFitter fitter in layoutRoot.GetComponentsInChildren<ContentSizeFitter>(true))
            {
                var rt = fitter.transform as RectTransform;
                if (!fitter.enabled || rt == null || fitter.verticalFit != ContentSizeFitter.FitMode.PreferredSize) continue;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, LayoutUtility.PreferredHeight(rt));
            }
        }
    }

    public static class LayoutUtility
    {
        /// <summary>
        /// The rect's preferred width: from its LayoutElement if set, else the sum of a horizontal
        /// group's active children plus spacing, or its Text's preferred width; never below minWidth.
        /// </summary>
        public static float GetPreferredWidth(RectTransform rect)
        {
            if (rect == null) return 0f;
            float preferred = 0f;
            var group = rect.GetComponent<HorizontalLayoutGroup>();
            if (group != null && group.enabled)
            {
                int shown = 0;
                for (int i = 0; i < rect.childCount; i++)
                {
                    var child = rect.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeSelf) continue;
                    preferred += GetPreferredWidth(child);
                    shown++;
                }
                if (shown > 1) preferred += group.spacing * (shown - 1);
            }
            var text = rect.GetComponent<Text>();
            if (text != null && text.enabled) preferred = Mathf.Max(preferred, text.preferredWidth);
            var element = rect.GetComponent<LayoutElement>();
            float min = 0f;
            if (element != null && element.enabled)
            {
                if (element.preferredWidth >= 0f) preferred = element.preferredWidth;
                if (element.minWidth >= 0f) min = element.minWidth;
            }
            return Mathf.Max(min, preferred);
        }

        // The same for height, from the rect's Text or LayoutElement.
        internal static float PreferredHeight(RectTransform rect)
        {
            float preferred = 0f;
            var text = rect.GetComponent<Text>();
            if (text != null && text.enabled) preferred = text.preferredHeight;
            var element = rect.GetComponent<LayoutElement>();
            float min = 0f;
            if (element != null && element.enabled)
            {
                if (element.preferredHeight >= 0f) preferred = element.preferredHeight;
                if (element.minHeight >= 0f) min = element.minHeight;
            }
            return Mathf.Max(min, preferred);
        }
    }
}

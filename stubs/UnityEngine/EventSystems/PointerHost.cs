// Stand-in for Unity's uGUI event system (not Unity's code): the pointer events the host player
// sends for its `click` and `drag` commands. Each event goes to the first object, from the one
// named up through its parents, that has a handler for it.
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    internal static class PointerHost
    {
        // The object that last got a pointer enter; it gets the exit when the pointer moves on.
        private static GameObject hovered;

        internal static void Reset()
        {
            hovered = null;
        }

        /// <summary>
        /// Pointer enter, press and left click on go. The press selects the Selectable under the
        /// pointer, or clears the selection when there is none, as a mouse press does.
        /// </summary>
        internal static void Click(GameObject go)
        {
            EventSystem es = EventSystem.current;
            var data = new PointerEventData(es, PointerEventData.InputButton.Left, Vector2.zero);

            GameObject enter = Target<IPointerEnterHandler>(go);
            if (hovered != null && hovered != enter)
                foreach (IPointerExitHandler h in EventSystem.Handlers<IPointerExitHandler>(hovered)) h.OnPointerExit(data);
            hovered = enter;
            if (enter != null)
                foreach (IPointerEnterHandler h in EventSystem.Handlers<IPointerEnterHandler>(enter)) h.OnPointerEnter(data);

            if (es != null)
            {
                GameObject selectable = Target<Selectable>(go);
                es.SetSelectedGameObject(selectable);
            }
            InputHost.MouseClick();

            GameObject click = Target<IPointerClickHandler>(go);
            if (click != null)
                foreach (IPointerClickHandler h in EventSystem.Handlers<IPointerClickHandler>(click)) h.OnPointerClick(data);
        }

        /// <summary>Begin drag, then one drag of (dx, dy) screen pixels.</summary>
        internal static void Drag(GameObject go, float dx, float dy)
        {
            var data = new PointerEventData(EventSystem.current, PointerEventData.InputButton.Left, new Vector2(dx, dy));
            GameObject begin = Target<IBeginDragHandler>(go);
            if (begin != null)
                foreach (IBeginDragHandler h in EventSystem.Handlers<IBeginDragHandler>(begin)) h.OnBeginDrag(data);
            GameObject drag = Target<IDragHandler>(go);
            if (drag != null)
                foreach (IDragHandler h in EventSystem.Handlers<IDragHandler>(drag)) h.OnDrag(data);
        }

        // The first object from go up its parents with an active handler T, or null.
        private static GameObject Target<T>(GameObject go) where T : class
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                if (EventSystem.Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }
    }
}

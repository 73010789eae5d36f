// Stand-in for Unity's uGUI (not Unity's code): a Selectable can hold the event system's selection,
// and a move event passes the selection to the nearest Selectable in that direction.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic,
        }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler
    {
        public enum Transition
        {
            None,
        }

        public Transition transition { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }

        /// <summary>Makes this the event system's selection.</summary>
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        /// <summary>Selects the nearest Selectable in the move's direction, if there is one.</summary>
        public virtual void OnMove(AxisEventData eventData)
        {
            Vector2 dir;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: dir = new Vector2(-1f, 0f); break;
                case MoveDirection.Right: dir = new Vector2(1f, 0f); break;
                case MoveDirection.Up: dir = new Vector2(0f, 1f); break;
                case MoveDirection.Down: dir = new Vector2(0f, -1f); break;
                default: return;
            }
            Selectable next = FindSelectable(dir);
            if (next != null) next.Select();
        }

        // The active Selectable that is most nearly straight ahead in dir: the score is the
        // distance along dir over the squared distance, so near and aligned both count.
        private Selectable FindSelectable(Vector2 dir)
        {
            if (navigation.mode == Navigation.Mode.None) return null;
            Vector2 from = Centre(this);
            Selectable best = null;
            float bestScore = 0f;
            foreach (Selectable s in FindObjectsByType<Selectable>(FindObjectsSortMode.None))
            {
                if (s == this || !s.ActiveAndEnabled || s.navigation.mode == Navigation.Mode.None) continue;
                Vector2 to = Centre(s) - from;
                float along = Vector2.Dot(dir, to);
                if (along <= 0f) continue;
                float score = along / to.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = s;
                }
            }
            return best;
        }

        // World position of the centre of the Selectable's rect.
        private static Vector2 Centre(Selectable s)
        {
            var rt = s.transform as RectTransform;
            if (rt == null) return s.transform.position;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }
    }
}

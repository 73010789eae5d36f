// Stand-in for Unity's uGUI event system (not Unity's code): event data and the handler
// interfaces that receive them.
namespace UnityEngine.EventSystems
{
    public enum MoveDirection
    {
        Left,
        Up,
        Right,
        Down,
        None,
    }

    public class BaseEventData
    {
        internal readonly EventSystem eventSystem;

        /// <summary>
        /// This constructor is internal here, while Unity's event data constructors are public, so
        /// code outside this assembly can't create event data.
        /// </summary>
        internal BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left exists here. Unity's InputButton also has Right and Middle.
        /// </summary>
        public enum InputButton
        {
            Left,
        }

        internal PointerEventData(EventSystem eventSystem, InputButton button, Vector2 delta) : base(eventSystem)
        {
            this.button = button;
            this.delta = delta;
        }

        public InputButton button { get; private set; }

        /// <summary>Pointer movement since the last event, in screen pixels.</summary>
        public Vector2 delta { get; private set; }
    }

    public class AxisEventData : BaseEventData
    {
        internal AxisEventData(EventSystem eventSystem) : base(eventSystem)
        {
            moveDir = MoveDirection.None;
        }

        public MoveDirection moveDir { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}

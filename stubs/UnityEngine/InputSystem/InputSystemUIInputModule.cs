// Stand-in for the Unity Input System package (not Unity's code): the UI input module. Each frame
// its EventSystem asks it to turn this frame's key and pad presses into move and submit events
// for the selected object.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        private static readonly string[] MovePaths =
        {
            "<Keyboard>/w", "<Keyboard>/a", "<Keyboard>/s", "<Keyboard>/d",
            "<Keyboard>/upArrow", "<Keyboard>/leftArrow", "<Keyboard>/downArrow", "<Keyboard>/rightArrow",
            "<Gamepad>/dpad/up", "<Gamepad>/dpad/left", "<Gamepad>/dpad/down", "<Gamepad>/dpad/right",
        };

        // Direction of each move binding, in the order of MovePaths.
        private static readonly MoveDirection[] MoveDirections =
        {
            MoveDirection.Up, MoveDirection.Left, MoveDirection.Down, MoveDirection.Right,
            MoveDirection.Up, MoveDirection.Left, MoveDirection.Down, MoveDirection.Right,
            MoveDirection.Up, MoveDirection.Left, MoveDirection.Down, MoveDirection.Right,
        };

        private InputActionReference moveReference;
        private InputAction submit;

        internal InputSystemUIInputModule()
        {
        }

        /// <summary>The UI move action; null until AssignDefaultActions.</summary>
        public InputActionReference move
        {
            get { return moveReference; }
        }

        /// <summary>Move = WASD, arrows and d-pad; submit = Enter, keypad Enter and the pad's south button.</summary>
        public void AssignDefaultActions()
        {
            moveReference = InputActionReference.Create(new InputAction(MovePaths));
            submit = new InputAction("<Keyboard>/enter", "<Keyboard>/numpadEnter", "<Gamepad>/buttonSouth");
        }

        internal override void Process(EventSystem eventSystem)
        {
            if (moveReference == null || submit == null) return;
            GameObject selected = eventSystem.currentSelectedGameObject;
            if (selected == null || !selected.activeInHierarchy) return;

            int binding;
            if (moveReference.action.WasPressedThisFrame(out binding))
            {
                var axis = new AxisEventData(eventSystem) { moveDir = MoveDirections[binding] };
                foreach (Selectable s in EventSystem.Handlers<Selectable>(selected)) s.OnMove(axis);
                return;
            }
            if (submit.WasPressedThisFrame(out binding))
            {
                var data = new BaseEventData(eventSystem);
                foreach (ISubmitHandler h in EventSystem.Handlers<ISubmitHandler>(selected)) h.OnSubmit(data);
            }
        }
    }
}

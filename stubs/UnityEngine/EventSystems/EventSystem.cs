// Stand-in for Unity's uGUI event system (not Unity's code): the current selection, and the input
// module that sends move and submit events to it each frame.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour()
        {
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        internal BaseInputModule()
        {
        }

        // Called once a frame by the current EventSystem on its own GameObject's module.
        internal abstract void Process(EventSystem eventSystem);
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled event systems, the last enabled last.
        private static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        private GameObject selected;
        private bool selecting;

        internal EventSystem()
        {
        }

        /// <summary>The event system enabled last, or null.</summary>
        public static EventSystem current
        {
            get
            {
                for (int i = enabledSystems.Count - 1; i >= 0; i--)
                    if (enabledSystems[i] != null) return enabledSystems[i];
                return null;
            }
        }

        public GameObject currentSelectedGameObject
        {
            get { return selected; }
        }

        /// <summary>Makes selected the selection and sends OnSelect to its Selectables.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            // A selection change from inside OnSelect is ignored, as in the engine.
            if (selecting || selected == this.selected) return;
            selecting = true;
            try
            {
                var data = new BaseEventData(this);
                this.selected = selected;
                if (selected != null)
                    foreach (Selectable s in Handlers<Selectable>(selected)) s.OnSelect(data);
            }
            finally
            {
                selecting = false;
            }
        }

        private void OnEnable()
        {
            enabledSystems.Remove(this);
            enabledSystems.Add(this);
        }

        private void OnDisable()
        {
            enabledSystems.Remove(this);
        }

        private void Update()
        {
            if (current != this) return;
            var module = GetComponent<BaseInputModule>();
            if (module != null && module.ActiveAndEnabled) module.Process(this);
        }

        internal static void ResetAll()
        {
            enabledSystems.Clear();
        }

        /// <summary>The active and enabled components of go that are T, in component order.</summary>
        internal static List<T> Handlers<T>(GameObject go) where T : class
        {
            var list = new List<T>();
            if (go == null) return list;
            foreach (Component c in go.components)
            {
                if (c.destroyed || !(c is T)) continue;
                var b = c as Behaviour;
                if (b != null && !b.ActiveAndEnabled) continue;
                list.Add(c as T);
            }
            return list;
        }
    }
}

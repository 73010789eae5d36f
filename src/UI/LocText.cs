using UnityEngine;
using UnityEngine.UI;
using Perimetro.Core;

namespace Perimetro.UI
{
    /// <summary>
    /// Re-translates its key whenever the language or the input hints change. The key is resolved through
    /// InputHints, so authored strings can carry tokens that the player's control scheme fills in live.
    /// </summary>
    public class LocText : MonoBehaviour
    {
        private string key;
        private Text text;

        public string Key
        {
            get { return key; }
            set { key = value; Refresh(); }
        }

        /// <summary>
        /// Refreshes on enable to pick up changes missed while disabled.
        /// </summary>
        private void OnEnable() { Loc.Changed += Refresh; InputHints.Changed += Refresh; Refresh(); }
        private void OnDisable() { Loc.Changed -= Refresh; InputHints.Changed -= Refresh; }

        private void Refresh()
        {
            // Looked up lazily, because the Key setter can run before OnEnable.
            if (text == null) text = GetComponent<Text>();
            // A null or empty key leaves the current text as it is.
            if (text != null && !string.IsNullOrEmpty(Key)) text.text = InputHints.T(Key);
        }
    }
}

using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Perimetro.Core
{
    /// <summary>
    /// Decide qué dispositivo está usándose ahora y da el texto de ayuda propio de
    /// ese dispositivo ("clic o pulsa X").
    /// </summary>
    /// <remarks>
    /// Última modalidad usada, no detección de conectado: un mando puede enchufarse sin
    /// tocarse, y entonces sirve el teclado. Ratón o tecla devuelven al teclado.
    /// </remarks>
    public class InputHints : MonoBehaviour
    {
        /// <summary>
        /// Starts false, so hints show keyboard text until a pad is actually used.
        /// </summary>
        public static bool UsingGamepad { get; private set; }

        /// <summary>Avisa cuando la modalidad cambia; los textos se recuentan desde aquí.</summary>
        public static event Action Changed;

        // Por debajo de esto no cuenta como gesto: es descanso de la palanca, no intento de jugar.
        private const float StickThreshold = 0.5f;

        // Se crea solo al arrancar, sin necesidad de un objeto colocado en escena.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Create()
        {
            // The guard stops a second host from being made. DontDestroyOnLoad lets the single
            // host survive scene changes.
            if (instance != null) return;
            var host = new GameObject("InputHints");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<InputHints>();
        }

        private static InputHints instance;

        /// <summary>
        /// El texto al que ahora toca: la variante de mando si la hay, y el de siempre si
        /// no. Se llama al pintar, así lo que aparece siempre es de la modalidad actual.
        /// </summary>
        public static string T(string key)
        {
            if (UsingGamepad)
            {
                string pad = Loc.T(key + ".pad");
                // Loc.T returns "[key]" for a missing key, so matching that marker detects a
                // missing pad variant. Changing Loc's marker format would break this check.
                if (pad != "[" + key + ".pad]") return pad;
            }
            return Loc.T(key);
        }

        private static void Set(bool gamepad)
        {
            // Changed fires only on a real switch, not on every frame with input.
            if (UsingGamepad == gamepad) return;
            UsingGamepad = gamepad;
            Changed?.Invoke();
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            var pad = Gamepad.current;

            // Order matters. Keyboard and mouse are checked first and return early, so in a frame
            // with both kinds of input the keyboard text wins.
            if (keyboard != null && keyboard.anyKey.wasPressedThisFrame)
            {
                Set(false);
                return;
            }

            if (mouse != null)
            {
                // Movement needs a delta longer than 2 (squared length 4), so slight mouse jitter
                // does not pull the hints back to the keyboard.
                if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame
                    || mouse.delta.ReadValue().sqrMagnitude > 4f)
                {
                    Set(false);
                    return;
                }
            }

            // Un mando se enchufa sin tocarse, y entonces no cuenta: solo cuenta moverlo
            // o pulsarlo. La palanca se mira con umbral, o un dedo apoyado la elegiría.
            if (pad != null && PadTouched(pad))
                Set(true);
        }

        private static bool PadTouched(Gamepad pad)
        {
            if (pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame
                || pad.buttonWest.wasPressedThisFrame || pad.buttonNorth.wasPressedThisFrame
                || pad.leftShoulder.wasPressedThisFrame || pad.rightShoulder.wasPressedThisFrame
                || pad.leftTrigger.wasPressedThisFrame || pad.rightTrigger.wasPressedThisFrame
                || pad.startButton.wasPressedThisFrame || pad.selectButton.wasPressedThisFrame
                || pad.dpad.up.wasPressedThisFrame || pad.dpad.down.wasPressedThisFrame
                || pad.dpad.left.wasPressedThisFrame || pad.dpad.right.wasPressedThisFrame)
                return true;

            // This is the magnitude of the whole stick vector, so a diagonal push counts the same
            // as a straight one.
            return pad.leftStick.ReadValue().magnitude > StickThreshold
                || pad.rightStick.ReadValue().magnitude > StickThreshold;
        }
    }
}

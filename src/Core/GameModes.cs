using UnityEngine;

namespace Perimetro.Core
{
    public static class GameModes
    {
        private const string ModeKey = "perimetro.mode";
        private const string UnlockKey = "perimetro.endless.unlocked";

        /// <summary>
        /// Filled lazily from PlayerPrefs on the first read. The setter updates both the cache and
        /// the stored value.
        /// </summary>
        private static GameMode? current;

        // El progreso lee el modo desde contextos que no son el principal (hilo de
        // un test, edición sin motor): PlayerPrefs lanza ahí. En ese caso basta el
        // modo de partida.
        [System.ThreadStatic] private static bool offMainThread;

        /// <summary>Modo de la partida en curso (fijado por el selector del menú).</summary>
        public static GameMode Current
        {
            get
            {
                // The flag is per thread. Once a thread has failed, it always gets Campaign
                // without retrying, even after Current is set. The main thread is unaffected.
                if (offMainThread) return GameMode.Campaign;
                if (!current.HasValue)
                {
                    try { current = PlayerPrefs.GetInt(ModeKey, 0) == 1 ? GameMode.Endless : GameMode.Campaign; }
                    catch (System.Exception) { offMainThread = true; return GameMode.Campaign; }
                }
                return current.Value;
            }
            // Writes PlayerPrefs, so this must run where PlayerPrefs is usable.
            set { current = value; PlayerPrefs.SetInt(ModeKey, value == GameMode.Endless ? 1 : 0); }
        }

        /// <summary>
        /// Fuerza el camino sin fin aunque el modo de partida sea la campaña.
        /// </summary>
        /// <remarks>
        /// Lo usa el simulador de tests: así el pipeline del modo sin fin queda
        /// ejercitado aunque ningún escenario juegue sin fin.
        /// </remarks>
        public static volatile bool SimulateHeritage;

        /// <summary>
        /// Only widens the check. Current and the stored mode stay as they are.
        /// </summary>
        public static bool IsEndless => SimulateHeritage || Current == GameMode.Endless;

        /// <summary>
        /// El Árbol se abre hito a hito durante la campaña (en el primer Núcleo). En modo sin
        /// fin siempre está abierto.
        /// </summary>
        /// <remarks>
        /// Estado de sesión, no preferencia: no se persiste, así que al cerrar el juego
        /// vuelve a estar cerrado.
        /// </remarks>
        public static bool TreeOpen { get; set; }

        public static bool TreeAllowed => IsEndless || TreeOpen;
        /// <summary>
        /// Chunk name passed to SaveStore. It holds only the text "1", so no other chunk may use
        /// this name.
        /// </summary>
        private const string UnlockFile = "profile";

        /// <summary>
        /// Acceso al modo sin fin. Fuera del progreso de la cuenta: el prestigio se borra
        /// al comprar la ampliación tardía, y sin huella persistente el botón
        /// volvería a bloquearse en la sesión siguiente. Aquí queda la huella: en el perfil
        /// guardado si es posible; en PlayerPrefs si no lo es.
        /// </summary>
        public static bool EndlessUnlocked
        {
            get
            {
                try
                {
                    // The profile is checked first. The PlayerPrefs mark is only a fallback for
                    // when the profile could not be written.
                    if (SaveStore.Read(UnlockFile) == "1") return true;
                    if (PlayerPrefs.GetInt(UnlockKey, 0) == 1)
                    {
                        // Migración de la huella que quedó en PlayerPrefs: se
                        // traslada al perfil y se borra de allí.
                        if (SaveStore.Write(UnlockFile, "1")) { PlayerPrefs.DeleteKey(UnlockKey); PlayerPrefs.Save(); }
                        return true;
                    }
                }
                catch (System.Exception) { }
                return false;
            }
            set
            {
                if (value)
                {
                    // PlayerPrefs is written only if the profile write fails, so the mark normally
                    // lives in one place.
                    if (!SaveStore.Write(UnlockFile, "1"))
                    { PlayerPrefs.SetInt(UnlockKey, 1); PlayerPrefs.Save(); }
                }
                else
                {
                    // Locking clears both places, so no stale mark can unlock it again.
                    SaveStore.Delete(UnlockFile);
                    PlayerPrefs.DeleteKey(UnlockKey);
                    PlayerPrefs.Save();
                }
            }
        }
    }
}

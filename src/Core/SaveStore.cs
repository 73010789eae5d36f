using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Perimetro.Core
{
    /// <summary>
    /// Almacén de disco del progreso: un fichero por trozo, con cabecera y su suma de
    /// comprobación.
    /// </summary>
    /// <remarks>
    /// Tres cosas van aquí:
    /// 1) escritura atómica (temporal + sustitución): un corte a media escritura dejaba
    ///    antes un fichero a medias que no abría, mientras el juego jugaba sin noticia;
    /// 2) suma de comprobación: un fichero tocado o a medias se descarta entero y se
    ///    prueba el siguiente, en vez de entrar al juego con datos mezclados;
    /// 3) un respaldo por fichero: cada escritura guarda copia del anterior si era válido.
    /// Además, el directorio no es la carpeta de instalación sino la de datos del
    /// usuario, que es escribible en cualquier plataforma.
    /// Es estático para que lo compartan el progreso y el prestigio sin acoplar esos
    /// sistemas entre sí.
    /// </remarks>
    public static class SaveStore
    {
        /// <summary>
        /// The first line is "&lt;Magic&gt; &lt;version&gt; &lt;hash&gt;", with the hash as 8
        /// lowercase hex digits, followed by the payload.
        /// </summary>
        private const string Magic = "PERIMETRO-SAVE";
        /// <summary>
        /// Unwrap accepts versions 1 up to this value. A file from a higher version is treated as
        /// invalid.
        /// </summary>
        private const int FormatVersion = 1;

        /// <summary>Desvío del destino en los tests; vacío = carpeta de datos de la aplicación.</summary>
        public static string RootOverride;

        private static string Dir
        {
            get
            {
                // The override is checked on every call and never cached, so tests can switch
                // folders between runs.
                if (!string.IsNullOrEmpty(RootOverride)) return RootOverride;
                if (cachedDir != null) return cachedDir;
                // If this throws, Dir is null, nothing is cached and it is retried next time.
                // Every public method then returns false or null, or does nothing.
                try { cachedDir = Path.Combine(Application.persistentDataPath, "saves"); }
                catch (Exception) { return null; } // fuera del motor: sin disco, no se puede escribir
                return cachedDir;
            }
        }

        /// <summary>
        /// Sin esto cada guardado pedía <c>Application.persistentDataPath</c> de nuevo.
        /// </summary>
        private static string cachedDir;

        /// <summary>
        /// Si la última lectura no salió del fichero principal, sino del temporal o del
        /// respaldo; quien cargue puede avisarlo.
        /// </summary>
        public static bool LastReadRecovered { get; private set; }

        /// <summary>
        /// Each chunk has up to three files: name.sav, name.tmp and name.bak.
        /// </summary>
        private static string PathOf(string name, string ext) => Path.Combine(Dir, name + ext);

        /// <summary>Guarda el contenido de forma atómica y verificada.</summary>
        public static bool Write(string name, string payload)
        {
            try
            {
                if (Dir == null) return false;
                string path = PathOf(name, ".sav");
                string tmp = PathOf(name, ".tmp");
                string backup = PathOf(name, ".bak");

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // UTF-8 without a byte order mark. The header hash covers the payload's UTF-8
                // bytes.
                File.WriteAllText(tmp, Wrap(payload), new UTF8Encoding(false));

                // Se verifica antes de tocar lo anterior: si esto falla, el guardado
                // válido sigue en su sitio.
                if (Unwrap(File.ReadAllText(tmp, Encoding.UTF8)) != payload)
                {
                    Debug.LogWarning("[SaveStore] La verificación de '" + name + "' falló; se conserva el guardado anterior.");
                    File.Delete(tmp);
                    return false;
                }

                // The backup is refreshed only from a primary that still unwraps, so a corrupt
                // primary never replaces a good .bak.
                if (File.Exists(path) && Unwrap(SafeRead(path)) != null)
                    File.Copy(path, backup, true);
                // File.Move(string, string) throws if the target exists, so the old primary is
                // deleted first. Between these two lines only .tmp holds the newest data, which is
                // why Read tries .tmp before .bak.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SaveStore] No se pudo guardar '" + name + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>Devuelve el contenido válido más reciente, o null si no hay ninguno.</summary>
        public static string Read(string name)
        {
            // Reset on every call, including failures, so it always describes this read alone.
            LastReadRecovered = false;
            try
            {
                if (Dir == null) return null;
                // Newest first: the primary, then a verified temp left by an interrupted write,
                // then the older backup.
                string[] candidates = { PathOf(name, ".sav"), PathOf(name, ".tmp"), PathOf(name, ".bak") };
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (!File.Exists(candidates[i])) continue;
                    // An unreadable or invalid file is skipped, not fatal. The next candidate is
                    // tried.
                    string payload = Unwrap(SafeRead(candidates[i]));
                    if (payload != null)
                    {
                        if (i > 0)
                        {
                            LastReadRecovered = true;
                            Debug.LogWarning("[SaveStore] '" + name + "' recuperado desde " + Path.GetFileName(candidates[i]) + ".");
                        }
                        return payload;
                    }
                }
            }
            catch (Exception ex) { Debug.LogWarning("[SaveStore] No se pudo leer '" + name + "': " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Does a full read, so it also resets LastReadRecovered.
        /// </summary>
        public static bool Exists(string name) => Read(name) != null;

        /// <summary>La carpeta donde están los datos, para ofrecer "guardar copia".</summary>
        public static string Folder => Dir;

        /// <summary>
        /// Cuándo se escribió por última vez el primario del trozo, o null si no hay
        /// ninguno.
        /// </summary>
        public static DateTime? Modified(string name)
        {
            try
            {
                if (Dir == null) return null;
                string path = PathOf(name, ".sav");
                // Local time of the primary only. A chunk present only as .tmp or .bak gives null.
                return File.Exists(path) ? File.GetLastWriteTime(path) : (DateTime?)null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Borra el trozo y sus respaldos.</summary>
        public static void Delete(string name)
        {
            try
            {
                if (Dir == null) return;
                // Temp and backup go too, or Read would bring the deleted chunk back from them.
                foreach (string ext in new[] { ".sav", ".tmp", ".bak" })
                {
                    string p = PathOf(name, ext);
                    if (File.Exists(p)) File.Delete(p);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SaveStore] No se pudo borrar '" + name + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Null here makes Unwrap reject the file.
        /// </summary>
        private static string SafeRead(string path)
        {
            try { return File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception) { return null; }
        }

        private static string Wrap(string payload)
            => Magic + " " + FormatVersion + " " + Hash(payload).ToString("x8") + "\n" + payload;

        /// <summary>
        /// Contenido del fichero, o null si no es uno nuestro, es de una versión
        /// posterior o su suma de comprobación no cuadra.
        /// </summary>
        private static string Unwrap(string text)
        {
            // Null or empty text, no newline, a wrong field count or a foreign magic all mean
            // invalid.
            if (string.IsNullOrEmpty(text)) return null;
            int nl = text.IndexOf('\n');
            if (nl < 0) return null;
            string[] header = text.Substring(0, nl).Split(' ');
            if (header.Length != 3 || header[0] != Magic) return null;
            if (!int.TryParse(header[1], out int version) || version < 1 || version > FormatVersion)
                return null;
            // Everything after the first newline is payload, trailing newlines included.
            string payload = text.Substring(nl + 1);
            // Compared as text against the lowercase x8 form, so a header in uppercase hex fails.
            return header[2] == Hash(payload).ToString("x8") ? payload : null;
        }

        /// <summary>
        /// FNV-1a de 32 bits: verifica integridad, no autenticidad.
        /// </summary>
        private static uint Hash(string s)
        {
            // FNV-1a offset basis and prime. uint multiplication wraps modulo 2^32 in the default
            // unchecked context.
            uint h = 2166136261u;
            // Hashed over UTF-8 bytes, the same encoding the file is written in.
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                h ^= b;
                h *= 16777619u;
            }
            return h;
        }
    }
}

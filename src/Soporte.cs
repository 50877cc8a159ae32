/*
 * ConfigServidor carries the RustDesk server data (ID host, relay, API address, public key and
 * shortcut name) and converts it between three forms: a key=value text, a compact pasteable
 * string, and the options read from RustDesk2.toml. Normalizar trims every field and is run by
 * Validar and by both parsers, so each object they return is already trimmed. Validar returns the
 * first problem as a message, or null. CadenaConfig and DeCadenaExportada are inverse encodings:
 * JSON, then UTF-8 URL-safe base64 without padding, then reversed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Soporte
{
    public class ErrorSoporte : Exception
    {
        public ErrorSoporte(string m) : base(m) { }
    }

    public class ConfigServidor
    {
        public string Host = "", Relay = "", Api = "", Clave = "", NombreAcceso = NombrePorDefecto;
        public const string NombrePorDefecto = "Soporte Técnico";

        public ConfigServidor Normalizar()
        {
            Host = (Host ?? "").Trim();
            Relay = (Relay ?? "").Trim();
            Api = (Api ?? "").Trim().TrimEnd('/');
            Clave = (Clave ?? "").Trim();
            NombreAcceso = (NombreAcceso ?? "").Trim();
            // A blank name falls back to the default, so Validar never rejects an empty name.
            if (NombreAcceso.Length == 0) NombreAcceso = NombrePorDefecto;
            return this;
        }

        /// <summary>Comprueba que los datos son utilizables. Devuelve null si todo correcto.</summary>
        public string Validar()
        {
            // Validar changes the object itself, because it normalizes the fields before checking
            // them.
            Normalizar();
            if (Host.Length == 0) return "Falta el servidor ID.";
            if (!Regex.IsMatch(Host, @"^[A-Za-z0-9\.\-_:\[\]]+$"))
                return "El servidor ID contiene caracteres no válidos. Escriba solo el nombre o la IP (y, si hace falta, el puerto), sin «http://».";
            if (Relay.Length > 0 && !Regex.IsMatch(Relay, @"^[A-Za-z0-9\.\-_:\[\]]+$"))
                return "El servidor Relay contiene caracteres no válidos.";
            if (Clave.Length == 0) return "Falta la clave pública del servidor.";
            try
            {
                // The key must decode from standard base64 to exactly 32 bytes; a 44-character
                // text with one '=' of padding gives 44/4*3-1 = 32 bytes.
                byte[] k = Convert.FromBase64String(Clave);
                if (k.Length != 32)
                    return "La clave pública no parece correcta: debe ser el contenido del archivo id_ed25519.pub del servidor (44 caracteres).";
            }
            catch (FormatException)
            {
                return "La clave pública no parece correcta: debe ser el contenido del archivo id_ed25519.pub del servidor (44 caracteres).";
            }
            if (Api.Length > 0 && !Regex.IsMatch(Api, @"^https?://[^\s'""]+$"))
                return "El servidor API debe empezar por «http://» o «https://».";
            if (NombreAcceso.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return "El nombre del acceso directo contiene caracteres no permitidos en nombres de archivo ( \\ / : * ? \" < > | ).";
            if (NombreAcceso.Length > 80) return "El nombre del acceso directo es demasiado largo.";
            return null;
        }

        /// <summary>Texto exportable. No contiene secretos de RustDesk, solo datos públicos.</summary>
        public string ATexto()
        {
            // Writes five lines separated by '\n', with the values as they are; DeTexto reads this
            // format back.
            StringBuilder sb = new StringBuilder();
            sb.Append("host=").Append(Host).Append('\n');
            sb.Append("relay=").Append(Relay).Append('\n');
            sb.Append("api=").Append(Api).Append('\n');
            sb.Append("key=").Append(Clave).Append('\n');
            sb.Append("nombre=").Append(NombreAcceso).Append('\n');
            return sb.ToString();
        }

        public static ConfigServidor DeTexto(string texto)
        {
            ConfigServidor c = new ConfigServidor();
            // Each line is stripped of CR, spaces, tabs and BOM, so files saved with CRLF endings
            // or a BOM are read the same way.
            foreach (string linea in (texto ?? "").Split('\n'))
            {
                string l = linea.Trim('\r', ' ', '\t', '\uFEFF');
                int i = l.IndexOf('=');
                // Lines with no '=' or with '=' as their first character are skipped.
                if (i <= 0) continue;
                // The key is lower-cased, so "HOST=" works; the value keeps everything after the
                // first '=', unknown keys are ignored, and a repeated key keeps its last value.
                string k = l.Substring(0, i).Trim().ToLowerInvariant();
                string v = l.Substring(i + 1);
                if (k == "host") c.Host = v; else if (k == "relay") c.Relay = v; else if (k == "api") c.Api = v;
                else if (k == "key") c.Clave = v; else if (k == "nombre") c.NombreAcceso = v;
            }
            return c.Normalizar();
        }

        private static string JsonEsc(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); continue; }
                if (c < 0x20) { sb.Append("\\u").Append(((int)c).ToString("x4")); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // Codifica el JSON en base64 UTF-8 con el alfabeto seguro ("-" y "_"),
        // sin relleno "=", y devuelve el texto invertido.
        private static string Codificar(string json)
        {
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            char[] inv = b64.ToCharArray();
            Array.Reverse(inv);
            return new string(inv);
        }

        /// <summary>
        /// Genera la cadena lista para pegar. Varía el margen cuando hace falta para evitar
        /// guiones al principio/fin o dobles, que son los caracteres que el texto pegado
        /// podría perder. Si ninguna variante queda limpia, devuelve null.
        /// </summary>
        public string CadenaConfig(bool reducida)
        {
            // The 64 values of rel encode two paddings: rel % 8 spaces after '{' and rel / 8
            // spaces after "host":, each from 0 to 7. Changing the byte count shifts the base64
            // alignment, and rel = 0 is the compact JSON. The spaces are valid JSON whitespace,
            // and the parser's regex allows them around ':'.
            for (int rel = 0; rel < 64; rel++)
            {
                StringBuilder j = new StringBuilder("{");
                j.Append(' ', rel % 8);
                j.Append("\"host\":").Append(' ', rel / 8).Append('"').Append(JsonEsc(Host)).Append('"');
                // The reduced form always leaves out relay and leaves out api only when it is
                // empty; the full form writes both, even when they are empty.
                if (!reducida)
                {
                    j.Append(",\"relay\":\"").Append(JsonEsc(Relay)).Append('"');
                }
                if (!reducida || Api.Length > 0)
                {
                    j.Append(",\"api\":\"").Append(JsonEsc(Api)).Append('"');
                }
                j.Append(",\"key\":\"").Append(JsonEsc(Clave)).Append("\"}");
                string c = Codificar(j.ToString());
                // The check is made on the final, reversed text, which is what the user pastes.
                if (c.IndexOf("--", StringComparison.Ordinal) < 0 && !c.StartsWith("-") && !c.EndsWith("-"))
                    return c;
            }
            return null;
        }

        /// <summary>Lee una cadena generada por RustDesk (completa o reducida). Lanza FormatException si no puede.</summary>
        public static ConfigServidor DeCadenaExportada(string cadena)
        {
            // Las cadenas firmadas por RustDesk Server Pro llevan el JSON encriptado: no se leen aquí.
            string c = Regex.Replace(cadena ?? "", @"\s+", "").Trim('\uFEFF');
            if (c.Length == 0) throw new FormatException("La cadena está vacía.");
            // This undoes Codificar: reverse, map '-' and '_' back, then pad to a multiple of 4; a
            // 42-character body gets two '='. Any padding in the input is trimmed first.
            char[] inv = c.ToCharArray();
            Array.Reverse(inv);
            string b64 = new string(inv).TrimEnd('=').Replace('-', '+').Replace('_', '/');
            while (b64.Length % 4 != 0) b64 += "=";
            string json;
            try { json = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
            catch (FormatException) { throw new FormatException("La cadena no tiene el formato de exportación de RustDesk."); }

            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in
                Regex.Matches(json, "\"(\\w+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                d[m.Groups[1].Value] = Regex.Unescape(m.Groups[2].Value);

            // Only the host is required; a missing relay, api or key stays empty, and the shortcut
            // name stays at its default.
            if (!d.ContainsKey("host") || d["host"].Trim().Length == 0)
                throw new FormatException("La cadena no contiene los datos del servidor " +
                    "(puede ser una cadena firmada de RustDesk Server Pro, que no se puede leer aquí; introduzca los datos a mano).");

            ConfigServidor r = new ConfigServidor();
            r.Host = d["host"];
            if (d.ContainsKey("relay")) r.Relay = d["relay"];
            if (d.ContainsKey("api")) r.Api = d["api"];
            if (d.ContainsKey("key")) r.Clave = d["key"];
            return r.Normalizar();
        }

        /// <summary>True si las opciones indicadas ya apuntan a este servidor.</summary>
        public bool MismoServidor(Dictionary<string, string> opciones)
        {
            // A null dictionary (the file does not exist) never matches. An option that is absent
            // reads as "", so an empty Relay matches a file that has no relay-server line.
            if (opciones == null) return false;
            // Host, relay and API are compared without regard to case, but the key is compared
            // exactly, because base64 is case-sensitive.
            return Igual(Toml.Valor(opciones, Toml.KHost), Host, true)
                && Igual(Toml.Valor(opciones, Toml.KClave), Clave, false)
                && Igual(Toml.Valor(opciones, Toml.KRelay), Relay, true)
                && Igual(Toml.Valor(opciones, Toml.KApi).TrimEnd('/'), Api, true);
        }

        /// <summary>
        /// Null counts as "" and both sides are trimmed before the comparison.
        /// </summary>
        private static bool Igual(string a, string b, bool sinMayusculas)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(),
                sinMayusculas ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }
}

/*
 * Handles RustDesk2.toml as a list of text lines and touches only the [options] table.
 * LeerOpciones turns that table into a key-to-value dictionary, using RxLinea to split each line
 * and LeerValor to parse the value. AplicarServidor deletes every existing key, host, relay and
 * API line in the table and then appends the new values written by EscribirValor. It writes the
 * result to a temporary file and swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Soporte
{
    /// <summary>
    /// Lectura y escritura mínima del RustDesk2.toml de RustDesk. Solo se toca la sección
    /// [options]; el resto del archivo se conserva.
    /// </summary>
    public static class Toml
    {
        /// <summary>
        /// These key names are used both to read the options and to rewrite them.
        /// </summary>
        public const string KHost = "custom-rendezvous-server";
        public const string KRelay = "relay-server";
        public const string KApi = "api-server";
        public const string KClave = "key";

        /// <summary>
        /// Returns "" for a null dictionary or a missing key, so callers can call string methods on
        /// the result directly.
        /// </summary>
        public static string Valor(Dictionary<string, string> d, string k)
        {
            string v;
            return (d != null && d.TryGetValue(k, out v)) ? v : "";
        }

        /// <summary>
        /// The key may be double-quoted, single-quoted or bare; group 4 takes the raw rest after
        /// '=', comment included, so "key = 'abc' # x" gives group 3 "key" and group 4 "'abc' # x".
        /// </summary>
        private static readonly Regex RxLinea = new Regex(@"^\s*(?:""([^""]+)""|'([^']+)'|([A-Za-z0-9_\-]+))\s*=\s*(.*)$");

        private static string ClaveDe(Match m)
        {
            return m.Groups[1].Success ? m.Groups[1].Value : (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        }

        /// <summary>
        /// A single-quoted value runs up to the next quote, or to the end if there is none, and
        /// anything after it is ignored. A double-quoted value is read up to its first unescaped
        /// quote, with escapes decoded.
        /// </summary>
        private static string LeerValor(string v)
        {
            v = v.Trim();
            if (v.StartsWith("'"))
            {
                int f = v.IndexOf('\'', 1);
                return f > 0 ? v.Substring(1, f - 1) : v.Substring(1);
            }
            if (v.StartsWith("\""))
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 1; i < v.Length; i++)
                {
                    char c = v[i];
                    if (c == '"') break;
                    if (c == '\\' && i + 1 < v.Length)
                    {
                        char n = v[++i];
                        if (n == 'n') sb.Append('\n');
                        else if (n == 't') sb.Append('\t');
                        else if (n == 'r') sb.Append('\r');
                        else if (n == 'u' && i + 4 < v.Length)
                        {
                            sb.Append((char)Convert.ToInt32(v.Substring(i + 1, 4), 16)); i += 4;
                        }
                        else sb.Append(n);
                        continue;
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }
            // Bare values such as numbers are cut at '#' and trimmed, so "0 # nat" gives "0".
            int com = v.IndexOf('#');
            return (com >= 0 ? v.Substring(0, com) : v).Trim();
        }

        private static string EscribirValor(string v)
        {
            // The single-quoted literal form is used unless the value contains an apostrophe or a
            // line break, which that form cannot hold; in that case a double-quoted string with
            // escapes is written, so a'b becomes "a'b".
            if (v.IndexOf('\'') < 0 && v.IndexOf('\n') < 0 && v.IndexOf('\r') < 0)
                return "'" + v + "'";
            return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
        }

        private static bool EsCabecera(string linea)
        {
            // Any line that starts with '[' ends the current table, including array headers.
            return linea.TrimStart().StartsWith("[");
        }

        private static bool EsOptions(string linea)
        {
            // Accepts spaces inside the brackets and a trailing comment; "[options.x]" does not
            // match.
            return Regex.IsMatch(linea, @"^\s*\[\s*options\s*\]\s*(#.*)?$");
        }

        /// <summary>Devuelve null si el archivo no existe.</summary>
        public static Dictionary<string, string> LeerOpciones(string ruta)
        {
            // Null means the file is absent, while an existing file with no [options] table gives
            // an empty dictionary.
            if (!File.Exists(ruta)) return null;
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            bool enOptions = false;
            foreach (string linea in LeerLineas(ruta))
            {
                if (EsCabecera(linea))
                {
                    enOptions = EsOptions(linea);
                    continue;
                }
                if (!enOptions) continue;
                Match m = RxLinea.Match(linea);
                if (!m.Success) continue;
                d[ClaveDe(m)] = LeerValor(m.Groups[4].Value);
            }
            return d;
        }

        private static List<string> LeerLineas(string ruta)
        {
            // Sharing ReadWrite and Delete lets the file be read while another process holds it
            // open; the reader detects a BOM and otherwise uses UTF-8.
            using (FileStream f = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(f, new UTF8Encoding(false), true))
            {
                List<string> l = new List<string>();
                string s;
                while ((s = r.ReadLine()) != null) l.Add(s);
                return l;
            }
        }

        /// <summary>
        /// Sustituye el servidor y la clave en [options] (o los elimina, si el valor está vacío),
        /// creando el archivo y la sección si no existen. Escritura atómica.
        /// </summary>
        public static void AplicarServidor(string ruta, ConfigServidor cfg)
        {
            List<string> l;
            if (File.Exists(ruta))
            {
                l = LeerLineas(ruta);
            }
            else
            {
                // A missing file starts from a small skeleton of top-level lines followed by an
                // empty [options] header.
                l = new List<string>();
                l.Add("rendezvous_server = ''");
                l.Add("nat_type = 0");
                l.Add("serial = 0");
                l.Add("");
                l.Add("[options]");
            }

            // Uses the first [options] header; if there is none, one is appended at the end, after
            // a blank line when the last line is not blank.
            int ini = l.FindIndex(EsOptions);
            if (ini < 0)
            {
                if (l.Count > 0 && l[l.Count - 1].Trim().Length > 0) l.Add("");
                l.Add("[options]");
                ini = l.Count - 1;
            }

            // Each entry is inserted at the end of the table, so the four lines come out in this
            // order: key, host, relay, api.
            string[][] cambios = new string[][]
            {
                new string[] { KClave,  cfg.Clave },
                new string[] { KHost,   cfg.Host },
                new string[] { KRelay,  cfg.Relay },
                new string[] { KApi,    cfg.Api },
            };
            foreach (string[] c in cambios)
            {
                // The end of the table is recomputed on each pass, because the previous pass
                // removed and inserted lines.
                int fin = ini + 1;
                while (fin < l.Count && !EsCabecera(l[fin])) fin++;
                // Se barre de abajo arriba para poder eliminar claves duplicadas.
                for (int i = fin - 1; i > ini; i--)
                {
                    Match m = RxLinea.Match(l[i]);
                    if (!m.Success) continue;
                    if (ClaveDe(m) != c[0]) continue;
                    l.RemoveAt(i);
                    // fin is moved back so that it still points at the next header, or past the
                    // last line.
                    fin--;
                }
                if (c[1].Length == 0) continue; // valor vacío: se elimina la línea
                int pos = fin;
                while (pos > ini + 1 && l[pos - 1].Trim().Length == 0) pos--;
                l.Insert(pos, c[0] + " = " + EscribirValor(c[1]));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            // The temporary file sits next to the target, so File.Replace or File.Move stays on
            // the same volume.
            string tmp = ruta + ".tmp-soporte";
            // Lines are written with LF endings, a final newline and UTF-8 without BOM.
            File.WriteAllText(tmp, string.Join("\n", l.ToArray()) + "\n", new UTF8Encoding(false));
            try
            {
                if (File.Exists(ruta)) File.Replace(tmp, ruta, null);
                else File.Move(tmp, ruta);
            }
            finally
            {
                // Removes the temporary file if it is still there after a failed replace or move;
                // errors from this cleanup are swallowed so that they do not mask the original
                // exception.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}

/*
 * xUnit tests for ConfigServidor. They cover validation with normalisation, the message of the
 * first failure, the round trip through ATexto and DeTexto, and tolerant text parsing. They also
 * cover building and rereading the full and reduced configuration strings, read errors for
 * exported strings, and comparison with TOML options. Config builds raw instances without any
 * checks. Json undoes the string encoding so the tests can inspect the JSON inside it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Soporte.Tests
{
    public class ConfigServidorTests
    {
        /// <summary>
        /// A base64 key that the tests treat as valid. A shorter base64 key in Fallos is rejected,
        /// and a lowercase copy makes MismoServidor fail, so keys are compared exactly.
        /// </summary>
        public const string Clave = "AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHyA=";

        /// <summary>
        /// Assigns the fields directly, with no trimming or validation, so each test controls the
        /// raw input. TomlTests reuses this helper.
        /// </summary>
        internal static ConfigServidor Config(string host, string relay, string api, string clave, string nombre)
        {
            ConfigServidor c = new ConfigServidor();
            c.Host = host;
            c.Relay = relay;
            c.Api = api;
            c.Clave = clave;
            c.NombreAcceso = nombre;
            return c;
        }

        // Deshace Codificar: invierte, pasa al alfabeto estándar, rellena y decodifica.
        private static string Json(string cadena)
        {
            char[] inv = cadena.ToCharArray();
            Array.Reverse(inv);
            // The '=' padding that the encoding drops is added back until the length is a multiple
            // of 4. For example, 22 characters get two '='.
            string b64 = new string(inv).Replace('-', '+').Replace('_', '/');
            while (b64.Length % 4 != 0) b64 += "=";
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }

        [Fact]
        public void Validar_DatosUtiles_DevuelveNullConLosCamposNormalizados()
        {
            // Every field carries surrounding spaces or a tab, the API has a trailing slash and
            // the name is blank. Validar must trim them, drop the slash and replace the blank name
            // with the default.
            ConfigServidor c = Config("  soporte.ejemplo.com ", "\trelay.ejemplo.com:21117 ",
                " https://api.ejemplo.com/ ", " " + Clave + " ", "   ");
            Assert.Null(c.Validar());
            Assert.Equal("soporte.ejemplo.com", c.Host);
            Assert.Equal("relay.ejemplo.com:21117", c.Relay);
            Assert.Equal("https://api.ejemplo.com", c.Api);
            Assert.Equal(Clave, c.Clave);
            Assert.Equal("Soporte Técnico", c.NombreAcceso);
        }

        /// <summary>
        /// Each case breaks one field and leaves the others acceptable; empty relay and API count
        /// as acceptable. Examples: a URL scheme in the host, a space in the relay, a key that is
        /// only spaces, a key that is not base64, a slash in the name, and an 81-character name.
        /// </summary>
        public static IEnumerable<object[]> Fallos()
        {
            yield return new object[] { Config("", "", "", Clave, "n"), "Falta el servidor ID." };
            yield return new object[] { Config("http://soporte.ejemplo.com", "", "", Clave, "n"), "El servidor ID contiene caracteres no válidos." };
            yield return new object[] { Config("soporte", "relay ejemplo", "", Clave, "n"), "El servidor Relay contiene caracteres no válidos." };
            yield return new object[] { Config("soporte", "", "", " ", "n"), "Falta la clave pública del servidor." };
            yield return new object[] { Config("soporte", "", "", "AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHw==", "n"), "La clave pública no parece correcta" };
            yield return new object[] { Config("soporte", "", "", "no es base64!", "n"), "La clave pública no parece correcta" };
            yield return new object[] { Config("soporte", "", "api.ejemplo.com", Clave, "n"), "El servidor API debe empezar por «http://» o «https://»." };
            yield return new object[] { Config("soporte", "", "", Clave, "Soporte/Técnico"), "El nombre del acceso directo contiene caracteres no permitidos" };
            yield return new object[] { Config("soporte", "", "", Clave, new string('n', 81)), "El nombre del acceso directo es demasiado largo." };
        }

        [Theory]
        [MemberData(nameof(Fallos))]
        public void Validar_PrimerFallo_DevuelveSuMensaje(ConfigServidor c, string mensaje)
        {
            // StartsWith is used because some messages carry extra text after the part being
            // checked.
            Assert.StartsWith(mensaje, c.Validar());
        }

        [Fact]
        public void ATexto_DeTexto_DevuelveLosMismosDatos()
        {
            ConfigServidor c = Config("soporte.ejemplo.com", "relay.ejemplo.com", "https://api.ejemplo.com", Clave, "Soporte Acme");
            string texto = c.ATexto();
            // ATexto writes a fixed order: host, relay, api, key, nombre. Every line ends in \n,
            // including the last one.
            Assert.Equal("host=soporte.ejemplo.com\nrelay=relay.ejemplo.com\napi=https://api.ejemplo.com\nkey=" + Clave + "\nnombre=Soporte Acme\n", texto);
            ConfigServidor l = ConfigServidor.DeTexto(texto);
            Assert.Equal(texto, l.ATexto());
        }

        [Fact]
        public void DeTexto_CrlfBomClavesDesconocidasLineasSinIgualYRepetidas()
        {
            // The input has a BOM, CRLF line ends, an uppercase key with spaces around '=', a
            // repeated host, a line without '=', a line with an empty key and an unknown key. The
            // expected result is that the last host wins and the odd lines are ignored. The absent
            // relay stays empty, and the absent nombre gets the default.
            ConfigServidor c = ConfigServidor.DeTexto("\uFEFFhost=primero\r\nHOST = segundo.ejemplo.com \r\n" +
                "sin igual\r\n=huérfano\r\notra=x\r\nkey=" + Clave + "\r\napi=https://api.ejemplo.com/\r\n");
            Assert.Equal("segundo.ejemplo.com", c.Host);
            Assert.Equal("", c.Relay);
            Assert.Equal("https://api.ejemplo.com", c.Api);
            Assert.Equal(Clave, c.Clave);
            Assert.Equal("Soporte Técnico", c.NombreAcceso);
        }

        [Fact]
        public void CadenaConfig_SeLeeDeNuevoCompletaYReducida()
        {
            ConfigServidor c = Config("soporte.ejemplo.com", "relay.ejemplo.com", "https://api.ejemplo.com", Clave, ConfigServidor.NombrePorDefecto);
            // The full string must carry every field back, so the text forms of the original and
            // the reread instance are equal.
            ConfigServidor completa = ConfigServidor.DeCadenaExportada(c.CadenaConfig(false));
            Assert.Equal(c.ATexto(), completa.ATexto());

            string reducida = c.CadenaConfig(true);
            // The reduced form leaves out the relay key entirely rather than writing it empty.
            Assert.DoesNotContain("relay", Json(reducida));
            ConfigServidor r = ConfigServidor.DeCadenaExportada(reducida);
            Assert.Equal("soporte.ejemplo.com", r.Host);
            Assert.Equal("", r.Relay);
            Assert.Equal("https://api.ejemplo.com", r.Api);
            Assert.Equal(Clave, r.Clave);

            c.Api = "";
            // With the API empty as well, the reduced JSON holds only host and key, in that order.
            Assert.Equal("{\"host\":\"soporte.ejemplo.com\",\"key\":\"" + Clave + "\"}", Json(c.CadenaConfig(true)));
        }

        [Fact]
        public void CadenaConfig_NuncaEmpiezaNiAcabaEnGuionNiLosDobla()
        {
            // "c" seguido de un carácter de formas de ancho completo da "--" en algunas posiciones.
            for (int i = 0; i < 12; i++)
            {
                // The padding loop shifts the full-width character by 0 to 11 positions, moving
                // its bytes across the 3-byte base64 groups. In every case, both forms must avoid
                // a leading '-', a trailing '-' and "--", and must still read back the same API.
                ConfigServidor c = Config("soporte.ejemplo.com", "", "https://ejemplo.es/" + new string('x', i) + "c\uFF45", Clave, "");
                foreach (bool reducida in new bool[] { false, true })
                {
                    string cadena = c.CadenaConfig(reducida);
                    Assert.False(cadena.StartsWith("-") || cadena.EndsWith("-") || cadena.Contains("--"), cadena);
                    Assert.Equal(c.Api, ConfigServidor.DeCadenaExportada(cadena).Api);
                }
            }
        }

        [Fact]
        public void DeCadenaExportada_FormaEstandarConRellenoPartidaEnLineas()
        {
            // This string is built with standard base64, meaning '+', '/' and '=' padding, rather
            // than the form CadenaConfig produces.
            string json = "{\"host\":\"soporte.ejemplo.com\",\"relay\":\"relay.ejemplo.com\",\"api\":\"https://api.ejemplo.com\",\"key\":\"" + Clave + "\"}";
            char[] inv = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).ToCharArray();
            Array.Reverse(inv);
            string cadena = new string(inv);
            // This confirms the reversed sample starts with padding, so the test really covers '='
            // handling.
            Assert.StartsWith("=", cadena);
            // The split inserts CRLF and spaces mid-string and adds a trailing newline, so the
            // reader must ignore whitespace.
            ConfigServidor c = ConfigServidor.DeCadenaExportada(cadena.Substring(0, 40) + "\r\n  " + cadena.Substring(40) + "\n");
            Assert.Equal("soporte.ejemplo.com", c.Host);
            Assert.Equal("relay.ejemplo.com", c.Relay);
            Assert.Equal("https://api.ejemplo.com", c.Api);
            Assert.Equal(Clave, c.Clave);
        }

        /// <summary>
        /// The three cases are: whitespace only, text that is not in the export format, and a
        /// string that decodes but lacks the server fields.
        /// </summary>
        [Theory]
        [InlineData(" \r\n ", "La cadena está vacía.")]
        [InlineData("esto no es una cadena", "La cadena no tiene el formato de exportación de RustDesk.")]
        [InlineData("9JSPBlHSlBjQIJ2bSdUWjhmRWFFeFNVRCVEU0EFRNN3ZDp0Z3J0RVFkQElUUBJiOikXZrJye", "La cadena no contiene los datos del servidor")]
        public void DeCadenaExportada_NoLegible_LanzaFormatException(string cadena, string mensaje)
        {
            FormatException e = Assert.Throws<FormatException>(() => ConfigServidor.DeCadenaExportada(cadena));
            Assert.StartsWith(mensaje, e.Message);
        }

        [Fact]
        public void MismoServidor_ComparaLasCuatroOpciones()
        {
            ConfigServidor c = Config("soporte.ejemplo.com", "relay.ejemplo.com", "https://api.ejemplo.com", Clave, "");
            Dictionary<string, string> o = new Dictionary<string, string>();
            // The host differs only in case and the API adds a trailing slash, yet both still
            // count as the same server.
            o["custom-rendezvous-server"] = "Soporte.Ejemplo.COM";
            o["relay-server"] = "relay.ejemplo.com";
            o["api-server"] = "https://api.ejemplo.com/";
            o["key"] = Clave;
            Assert.True(c.MismoServidor(o));
            o["key"] = Clave.ToLowerInvariant();
            Assert.False(c.MismoServidor(o));
            // Null options, as returned for a missing TOML file, never match.
            Assert.False(c.MismoServidor(null));
        }
    }
}

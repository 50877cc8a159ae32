/*
 * Tests for Toml against files in a per-test temporary folder. They check that reading takes keys
 * only from the [options] table, decoding quoted and bare values. They check that AplicarServidor
 * creates a missing file and folders with a fixed layout. They check that, on an existing file, it
 * replaces server keys, removes duplicates and empty ones, and leaves all other lines alone.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Soporte.Tests
{
    public class TomlTests : Temporal
    {
        [Fact]
        public void LeerOpciones_ArchivoQueNoExiste_DevuelveNull()
        {
            Assert.Null(Toml.LeerOpciones(Ruta("RustDesk2.toml")));
        }

        [Fact]
        public void LeerOpciones_SoloLasClavesDeOptions()
        {
            string ruta = Ruta("RustDesk2.toml");
            File.WriteAllText(ruta, "key = 'arriba'\n\n[otra]\nkey = 'de otra'\n\n" +
                "[ options ] # comentario\n" +
                "\"custom-rendezvous-server\" = 'soporte.ejemplo.com'\n" +
                "'relay-server' = \"relay\\n\\u0041 \\\"b\\\"\" # comentario\n" +
                "key = 'a\\nb' \n" +
                "direct-server = Y # comentario\n" +
                "[[lista]]\napi-server = 'de la lista'\n");
            Dictionary<string, string> o = Toml.LeerOpciones(ruta);
            // Exactly the four keys inside [options] are collected.
            Assert.Equal(4, o.Count);
            Assert.Equal("soporte.ejemplo.com", Toml.Valor(o, "custom-rendezvous-server"));
            Assert.Equal("relay\nA \"b\"", Toml.Valor(o, "relay-server"));
            Assert.Equal("a\\nb", Toml.Valor(o, "key"));
            Assert.Equal("Y", Toml.Valor(o, "direct-server"));
            // Valor returns an empty string for a key that is absent.
            Assert.Equal("", Toml.Valor(o, "api-server"));
        }

        [Fact]
        public void AplicarServidor_SinCarpeta_CreaElArchivoConOptions()
        {
            // Two nested folders that do not exist yet must be created as well.
            string ruta = Path.Combine(Dir, "nueva", "config", "RustDesk2.toml");
            ConfigServidor c = ConfigServidorTests.Config("soporte.ejemplo.com", "relay.ejemplo.com",
                "https://api.ejemplo.com", ConfigServidorTests.Clave, ConfigServidor.NombrePorDefecto);
            Toml.AplicarServidor(ruta, c);
            // A new file gets three top-level lines, then [options] with key, rendezvous, relay
            // and api in that order, all single-quoted.
            Assert.Equal("rendezvous_server = ''\nnat_type = 0\nserial = 0\n\n[options]\n" +
                "key = '" + c.Clave + "'\ncustom-rendezvous-server = 'soporte.ejemplo.com'\n" +
                "relay-server = 'relay.ejemplo.com'\napi-server = 'https://api.ejemplo.com'\n", File.ReadAllText(ruta));
            Assert.True(c.MismoServidor(Toml.LeerOpciones(ruta)));
        }

        [Fact]
        public void AplicarServidor_ArchivoExistente_SustituyeQuitaYConservaLineas()
        {
            string ruta = Ruta("RustDesk2.toml");
            // The old key and rendezvous value get new values, the duplicate quoted 'key'
            // disappears, and the relay line is dropped because the relay is empty. Other options
            // and the [otra] table stay as they were.
            File.WriteAllText(ruta, "serial = 3\n[options]\nkey = 'vieja'\notra-opcion = 'se queda'\n" +
                "custom-rendezvous-server = 'viejo'\n'key' = 'repetida'\nrelay-server = 'se vacía'\n\n" +
                "[otra]\napi-server = 'no se toca'\n");
            ConfigServidor c = ConfigServidorTests.Config("soporte.ejemplo.com", "",
                "https://api.ejemplo.com/it's", ConfigServidorTests.Clave, ConfigServidor.NombrePorDefecto);
            Toml.AplicarServidor(ruta, c);
            // The server keys are placed after the kept options, at the end of the [options]
            // table. The API is written double-quoted because its value contains an apostrophe.
            Assert.Equal("serial = 3\n[options]\notra-opcion = 'se queda'\n" +
                "key = '" + c.Clave + "'\ncustom-rendezvous-server = 'soporte.ejemplo.com'\n" +
                "api-server = \"https://api.ejemplo.com/it's\"\n\n[otra]\napi-server = 'no se toca'\n", File.ReadAllText(ruta));
            Assert.True(c.MismoServidor(Toml.LeerOpciones(ruta)));
            // No temporary or backup file may be left beside the result.
            Assert.Equal(new string[] { ruta }, Directory.GetFiles(Dir));
        }
    }
}

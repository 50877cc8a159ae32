/*
 * Console entry point that loads server data, validates it, points a RustDesk config folder at
 * that server and prints a summary. The first argument is read as a key=value text file when such
 * a file exists, and otherwise as an exported configuration string. The parsed data must pass
 * Validar before the options in RustDesk2.toml are compared with it. The file is rewritten only
 * when those options differ. Errors in usage, parsing or validation return exit code 1; everything
 * else returns 0.
 */
using System;
using System.IO;

namespace Soporte.Ejemplo
{
    /// <summary>
    /// Ejemplo de uso: lee los datos del servidor, los comprueba, apunta el RustDesk2.toml de
    /// DIRCONFIG a ese servidor y, si se indica, comprueba un ejecutable.
    /// </summary>
    public static class Programa
    {
        public static int Main(string[] args)
        {
            // Both SERVIDOR and DIRCONFIG are required; the third argument, EJECUTABLE, is
            // optional.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: Ejemplo.exe SERVIDOR DIRCONFIG [EJECUTABLE]");
                Console.Error.WriteLine("  SERVIDOR: archivo de texto (host=, relay=, api=, key=, nombre=) o cadena de configuración exportada por RustDesk.");
                Console.Error.WriteLine("  DIRCONFIG: carpeta de configuración de RustDesk, donde está RustDesk2.toml.");
                return 1;
            }

            ConfigServidor cfg;
            try
            {
                // If a file path is mistyped, it is parsed as an exported string instead, which
                // normally fails with a FormatException.
                cfg = File.Exists(args[0]) ? ConfigServidor.DeTexto(File.ReadAllText(args[0]))
                    : ConfigServidor.DeCadenaExportada(args[0]);
            }
            catch (FormatException e)
            {
                // Only FormatException is caught, so I/O errors from ReadAllText still propagate
                // out of Main.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // Validar returns null on success or the message for the first problem found. It also
            // trims and normalises the fields, so it must run before the comparison and the write
            // that use them.
            string error = cfg.Validar();
            if (error != null)
            {
                Console.Error.WriteLine(error);
                return 1;
            }

            Entorno entorno = new Entorno();
            entorno.DirConfigRustDesk = args[1];
            // LeerOpciones returns null when the file does not exist, and MismoServidor(null) is
            // false, so a missing file leads to the write branch.
            if (cfg.MismoServidor(Toml.LeerOpciones(entorno.ArchivoToml)))
            {
                Console.WriteLine("RustDesk ya apunta a este servidor.");
            }
            else
            {
                // AplicarServidor creates any missing folders and the file itself, and replaces
                // only the server options.
                Toml.AplicarServidor(entorno.ArchivoToml, cfg);
                Console.WriteLine("Servidor escrito en " + entorno.ArchivoToml);
            }

            Console.WriteLine();
            Console.Write(cfg.ATexto());
            // The ?? fallbacks cover a null result from CadenaConfig.
            Console.WriteLine("Cadena de configuración: " + (cfg.CadenaConfig(false) ?? "(no se pudo generar)"));
            Console.WriteLine("Cadena reducida: " + (cfg.CadenaConfig(true) ?? "(no se pudo generar)"));

            if (args.Length > 2)
            {
                Console.WriteLine();
                // These three checks all read the path given in the third argument.
                Console.WriteLine("Ejecutable de Windows: " + (Util.EsEjecutablePE(args[2]) ? "sí" : "no"));
                Console.WriteLine("SHA-256: " + Util.Sha256Archivo(args[2]));
                Console.WriteLine("Firma: " + Firma.Descripcion(args[2]));
            }
            return 0;
        }
    }
}

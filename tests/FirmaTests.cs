/*
 * Fixture and tests for Firma on real PE files. The fixture copies the assembly under test and
 * signs one copy with a fresh self-signed certificate from openssl and osslsigncode; both tools
 * must be startable by name. It then points WINTRUST_CAFILE at that certificate. The tests check
 * the descriptions for a valid signature, no signature and a file altered after signing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Soporte.Tests
{
    /// <summary>
    /// Una clave y un certificado autofirmado hechos con openssl, y una copia de Soporte.dll sin
    /// firmar y otra firmada con osslsigncode. WINTRUST_CAFILE hace de raíz de confianza.
    /// </summary>
    public class Firmados : Temporal
    {
        public const string Firmante = "Pruebas de Soporte";
        public readonly string SinFirma, ConFirma;

        public Firmados()
        {
            SinFirma = Ruta("sin-firma.dll");
            ConFirma = Ruta("con-firma.dll");
            // The assembly that holds Firma gives a real PE file to sign.
            File.Copy(typeof(Firma).Assembly.Location, SinFirma);
            // Because the process runs in Dir, the relative names clave.pem and cert.pem are
            // created inside the temporary folder. -nodes leaves the key unencrypted so no
            // passphrase is asked for.
            Ejecutar("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN=" + Firmante + "\" -keyout clave.pem -out cert.pem");
            Ejecutar("osslsigncode", "sign -certs cert.pem -key clave.pem -in sin-firma.dll -out con-firma.dll");
            // This sets a process-wide variable after signing, so every Firma check in this
            // process uses this certificate as its root.
            Environment.SetEnvironmentVariable("WINTRUST_CAFILE", Ruta("cert.pem"));
        }

        private void Ejecutar(string programa, string argumentos)
        {
            ProcessStartInfo i = new ProcessStartInfo(programa, argumentos);
            i.WorkingDirectory = Dir;
            i.UseShellExecute = false;
            i.RedirectStandardError = true;
            using (Process p = Process.Start(i))
            {
                // Standard error is read to the end before WaitForExit; otherwise a full pipe
                // buffer could block both processes.
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit code throws, so fixture creation fails and the tests do not run
                // against missing files.
                if (p.ExitCode != 0) throw new InvalidOperationException(programa + ": " + error);
            }
        }
    }

    public class FirmaTests : IClassFixture<Firmados>
    {
        private readonly Firmados f;

        public FirmaTests(Firmados f) { this.f = f; }

        [Fact]
        public void Descripcion_FirmaValida_NombraAlFirmante()
        {
            Assert.Equal("firma digital válida (" + Firmados.Firmante + ")", Firma.Descripcion(f.ConFirma));
        }

        [Fact]
        public void Descripcion_SinFirma()
        {
            Assert.Equal("sin firma digital", Firma.Descripcion(f.SinFirma));
            // An unsigned file has no signer name, so the result is null rather than an empty
            // string.
            Assert.Null(Firma.Firmante(f.SinFirma));
        }

        [Fact]
        public void Descripcion_ArchivoCambiadoTrasFirmar_NoValida()
        {
            string cambiado = f.Ruta("cambiado.dll");
            byte[] b = File.ReadAllBytes(f.ConFirma);
            // Flipping one bit at offset 300 changes the content after signing. The description
            // must then report an invalid signature with a hexadecimal code.
            b[300] ^= 1;
            File.WriteAllBytes(cambiado, b);
            Assert.StartsWith("firma digital NO válida (código 0x", Firma.Descripcion(cambiado));
        }
    }
}

/*
 * Provides file checks for downloaded programs. Util turns SHA-256 digests into hex and recognizes
 * an executable by its "MZ" header. Firma calls WinVerifyTrust through P/Invoke to check an
 * Authenticode signature, reads the signer's common name from the embedded certificate, and
 * combines both into a Spanish description.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Soporte
{
    public static class Util
    {
        /// <summary>
        /// Writes two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("X2"));
            return sb.ToString();
        }

        public static string Sha256Archivo(string ruta)
        {
            // Other processes may read or delete the file while it is hashed, but not write to it.
            using (FileStream f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (SHA256 h = SHA256.Create())
                return Hex(h.ComputeHash(f));
        }

        /// <summary>
        /// Hashes from the stream's current position to its end; the caller keeps ownership of the
        /// stream.
        /// </summary>
        public static string Sha256(Stream s)
        {
            using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(s));
        }

        /// <summary>True si el archivo es un ejecutable de Windows (firma "MZ" y tamaño razonable).</summary>
        public static bool EsEjecutablePE(string ruta)
        {
            try
            {
                using (FileStream f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Files under 1024 bytes are rejected before reading; after that only the
                    // first two bytes are compared with 'M' and 'Z'. A missing or locked file
                    // gives false.
                    if (f.Length < 1024) return false;
                    byte[] c = new byte[2];
                    f.Read(c, 0, 2);
                    return c[0] == 'M' && c[1] == 'Z';
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Comprobación de la firma Authenticode de un archivo (wintrust).</summary>
    public static class Firma
    {
        /// <summary>
        /// These structs mirror the native layouts; cbStruct is filled from Marshal.SizeOf, so the
        /// field order and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>0 si está firmado y la firma (y la cadena de certificados) son válidas.</summary>
        public static int Comprobar(string ruta)
        {
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO();
            fi.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fi.pcwszFilePath = ruta;
            // WINTRUST_DATA holds only a pointer to the file info, so the struct is copied into
            // unmanaged memory; DestroyStructure frees the marshalled path string before
            // FreeHGlobal releases the block.
            IntPtr pFi = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(fi, pFi, false);
                WINTRUST_DATA wd = new WINTRUST_DATA();
                wd.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                wd.dwUIChoice = 2;                // WTD_UI_NONE
                wd.fdwRevocationChecks = 0;       // sin comprobar listas de revocación
                wd.dwUnionChoice = 1;             // WTD_CHOICE_FILE
                wd.pFile = pFi;
                wd.dwStateAction = 1;             // WTD_STATEACTION_VERIFY
                wd.dwProvFlags = 0x1000 | 0x0010; // solo caché de URL | sin comprobar revocación
                // A window handle of -1 asks for verification without any user interaction.
                int r = WinVerifyTrust(new IntPtr(-1), action, ref wd);
                wd.dwStateAction = 2;             // WTD_STATEACTION_CLOSE (liberar estado)
                // The second call, with the close action, releases the state that the verify call
                // allocated; its return value is ignored, and the result of the first call is
                // returned.
                WinVerifyTrust(new IntPtr(-1), action, ref wd);
                return r;
            }
            finally
            {
                Marshal.DestroyStructure(pFi, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFi);
            }
        }

        /// <summary>Nombre del firmante, o null si no se puede leer la firma.</summary>
        public static string Firmante(string ruta)
        {
            try
            {
                // The certificate is only read from the file here, not validated; the text after
                // the first "CN=" up to a comma is taken, or the whole subject if there is no CN.
                X509Certificate c = X509Certificate.CreateFromSignedFile(ruta);
                string n = c.Subject;
                Match m = Regex.Match(n, @"CN=([^,]+)");
                return m.Success ? m.Groups[1].Value.Trim() : n;
            }
            catch (CryptographicException) { return null; }
        }

        public static string Descripcion(string ruta)
        {
            int r = Comprobar(ruta);
            if (r == 0) return "firma digital válida (" + (Firmante(ruta) ?? "firmante desconocido") + ")";
            // Any other nonzero result is shown as its 32-bit two's-complement value in 8 hex
            // digits, so -2146762495 prints as 800B0101.
            if (r == unchecked((int)0x800B0100)) return "sin firma digital";
            return "firma digital NO válida (código 0x" + r.ToString("X8") + ")";
        }
    }
}

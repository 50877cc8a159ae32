/*
 * Tests for Util: SHA-256 of a stream and of a file, both in uppercase hexadecimal, and the check
 * for whether a file is a Windows PE.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Soporte.Tests
{
    public class UtilTests : Temporal
    {
        /// <summary>
        /// The uppercase hexadecimal SHA-256 of the ASCII text "abc", which both methods must
        /// return.
        /// </summary>
        private const string Abc = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";

        [Fact]
        public void Sha256_DeUnFlujoYDeUnArchivo()
        {
            Assert.Equal(Abc, Util.Sha256(new MemoryStream(Encoding.ASCII.GetBytes("abc"))));
            File.WriteAllText(Ruta("abc"), "abc");
            Assert.Equal(Abc, Util.Sha256Archivo(Ruta("abc")));
        }

        /// <summary>
        /// "MZ" at the start of a 1024-byte file passes. One byte less, the reversed bytes, or a
        /// missing file (tamaño -1 skips the write) all give false without throwing.
        /// </summary>
        [Theory]
        [InlineData(1024, "MZ", true)]
        [InlineData(1023, "MZ", false)]
        [InlineData(1024, "ZM", false)]
        [InlineData(-1, "", false)]
        public void EsEjecutablePE(int tamaño, string cabecera, bool esperado)
        {
            string ruta = Ruta("programa.exe");
            if (tamaño >= 0)
            {
                byte[] b = new byte[tamaño];
                Encoding.ASCII.GetBytes(cabecera, 0, 2, b, 0);
                File.WriteAllBytes(ruta, b);
            }
            Assert.Equal(esperado, Util.EsEjecutablePE(ruta));
        }
    }
}

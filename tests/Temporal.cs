using System;
using System.IO;

namespace Soporte.Tests
{
    /// <summary>Carpeta temporal propia de una prueba, que se borra al terminar.</summary>
    public class Temporal : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "soporte-" + Guid.NewGuid().ToString("N"));

        public Temporal() { Directory.CreateDirectory(Dir); }

        public string Ruta(string nombre) { return Path.Combine(Dir, nombre); }

        public void Dispose() { Directory.Delete(Dir, true); }
    }
}

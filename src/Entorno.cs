/*
 * Gathers in one object the directories, wait times and replaceable system actions (finding the
 * installed RustDesk, listing its processes, running a program elevated and opening a path) that
 * the rest of the code reads. It also holds the outcome record and an internal exception used to
 * signal cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Soporte
{
    /// <summary>Rutas y valores del sistema, en un solo sitio.</summary>
    public class Entorno
    {
        public string DirSoporte;
        public string DirConfigRustDesk;
        public string Escritorio;
        /// <summary>
        /// The wait times are in milliseconds: 20000 is 20 s and 6000 is 6 s.
        /// </summary>
        public int EsperaVerificacionMs = 20000;
        public int EsperaTrasAbrirMs = 6000;

        /// <summary>
        /// These paths are recomputed on every read, so a later change to DirSoporte or
        /// DirConfigRustDesk moves them too; a null base makes Path.Combine throw.
        /// </summary>
        public string DirRustDesk { get { return Path.Combine(DirSoporte, "RustDesk"); } }
        public string ArchivoToml { get { return Path.Combine(DirConfigRustDesk, "RustDesk2.toml"); } }
        public string ArchivoRegistro { get { return Path.Combine(DirSoporte, "soporte.log"); } }

        public Func<string> RustDeskInstalado;
        public Func<List<string>> ProcesosRustDesk;
        public Func<string, string, int> EjecutarElevado; // (exe, argumentos) -> código de salida
        public Action<string> Abrir;
    }

    public enum Final { Correcto, Cancelado, Error }

    public class Resultado
    {
        public Final Final;
        public string Destino;
        public string AccesoDirecto;
        public string Mensaje = "";
    }

    internal class Cancelacion : Exception { }
}

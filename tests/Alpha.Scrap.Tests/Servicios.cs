/*
 * Test helpers: a reloadable test database and child-process servers that tests wait on by port.
 * Tests run one at a time because they share that database and fixed ports.
 */
using Dapper;
using Npgsql;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alpha.Scrap.Tests
{
    static class BaseDePrueba
    {
        public const string ConnectionString = "Host=127.0.0.1;Database=afip_scrap_test;Username=afip;Password=afip";

        /// <summary>The test database (made by .ci/run), emptied and loaded from schema.sql.</summary>
        public static NpgsqlConnection Recargar()
        {
            var Conexion = new NpgsqlConnection(ConnectionString);
            // Dapper opens the closed connection for this call and closes it again, so the caller
            // gets it closed and disposes it.
            Conexion.Execute("DROP TABLE IF EXISTS permisofacturas, permisos, facturas;" + File.ReadAllText(Ruta("schema.sql")));
            return Conexion;
        }

        public static string Ruta(string Archivo) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Archivo);
    }

    /// <summary>A server started for a test, once its port answers; stopped on Dispose, after which Texto holds all it printed.</summary>
    sealed class Servicio : IDisposable
    {
        readonly Process Proceso;
        readonly StringBuilder Salida = new StringBuilder();

        public Servicio(string Programa, string Argumentos, int Puerto)
        {
            Proceso = Process.Start(new ProcessStartInfo(Programa, Argumentos) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output arrives on another thread. The final null line at end of stream adds an empty
            // line.
            Proceso.OutputDataReceived += (s, e) => Salida.AppendLine(e.Data);
            Proceso.BeginOutputReadLine();
            // Polls the port every 100 ms. The 101st refused connect (Intento 100) fails the
            // filter, so the exception leaves the constructor after about ten seconds.
            for (int Intento = 0; ; Intento++)
                try
                {
                    using (new TcpClient("127.0.0.1", Puerto))
                        return;
                }
                catch (SocketException) when (Intento < 100)
                {
                    Thread.Sleep(100);
                }
        }

        public static Servicio AfipStandIn(int Puerto) =>
            new Servicio("mono", $"{BaseDePrueba.Ruta("AfipStandIn.exe")} http://127.0.0.1:{Puerto}/ {BaseDePrueba.Ruta("afip-data.txt")}", Puerto);

        public string Texto => Salida.ToString();

        public void Dispose()
        {
            if (!Proceso.HasExited)
                Proceso.Kill();
            // Waiting without a timeout also waits for redirected output to drain, which is why
            // Texto is complete after Dispose.
            Proceso.WaitForExit();
        }
    }
}

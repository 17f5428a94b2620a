/*
 * Runs the built exe under Mono from a temporary folder against a reloaded test database, the
 * AfipStandIn.exe server on 18089 and aiosmtpd on 18025. It then checks the rows the run left and
 * the mail it sent.
 */
using Alpha.Scrap.AfipShared.Models;
using Dapper;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Alpha.Scrap.Tests
{
    /// <summary>The exe under Mono, as its users run it, against the test database, the AFIP stand-in and aiosmtpd.</summary>
    public class ProgramEndToEndTests
    {
        const string Exe = "Alpha.Scrap.CierreFacturasPermisos.exe";

        [Fact]
        public void Program_ClosesFacturasThenPermisos_AndMailsTheRetried()
        {
            // Only the exe, its config and the dlls that the Costura loader doesn't list: it loads the rest itself.
            string Carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Matches Npgsql.dll, Microsoft.Bcl.*.dll and System.*.dll except
            // System.ValueTuple.dll, plus the exe itself.
            foreach (string Archivo in Directory.GetFiles(BaseDePrueba.Ruta("")).Where(x => Regex.IsMatch(Path.GetFileName(x), @"^(Npgsql|Microsoft\.Bcl\..+|System\.(?!ValueTuple).+)\.dll$|^Alpha\.Scrap\.CierreFacturasPermisos\.exe$")))
                File.Copy(Archivo, Path.Combine(Carpeta, Path.GetFileName(Archivo)));
            // Rewrites the copied config to use the test database name and the ports of the two
            // servers started below.
            File.WriteAllText(Path.Combine(Carpeta, Exe + ".config"), File.ReadAllText(BaseDePrueba.Ruta(Exe + ".config"))
                .Replace("=afip_scrap;", "=afip_scrap_test;").Replace(":8089/", ":18089/").Replace("\"2525\"", "\"18025\""));
            // Also the base for 1-102's seeded lastattempt, which is three hours earlier.
            DateTime Inicio = DateTime.Now;
            using var Conexion = BaseDePrueba.Recargar();
            // Seeds 1-101 and 1-999 as Try (0), and 1-102 as Retry (1) with an old attempt; each
            // permiso gets one factura link.
            Conexion.Execute(@"INSERT INTO facturas (puntoventa, nrofactura, nextaction, lastattempt) VALUES (1, 101, 0, NULL), (1, 999, 0, NULL), (1, 102, 1, @Antes);
                INSERT INTO permisos (nropermiso) VALUES ('24001EC01000001A'), ('24001EC01000009Z');
                INSERT INTO permisofacturas VALUES (1, 1), (2, 2);", new { Antes = Inicio.AddHours(-3) });

            // The -u flag keeps Python's output unbuffered, so the mail that aiosmtpd prints
            // reaches Texto.
            var Smtp = new Servicio("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:18025", 18025);
            using (Servicio.AfipStandIn(18089))
            {
                var Arranque = new ProcessStartInfo("mono", Exe) { WorkingDirectory = Carpeta, UseShellExecute = false };
                Arranque.EnvironmentVariables["HOME"] = Path.Combine(Carpeta, "home");
                Process Programa = Process.Start(Arranque);
                Assert.True(Programa.WaitForExit(120000));
                Assert.Equal(0, Programa.ExitCode);
            }
            Smtp.Dispose();

            Assert.Equal(new[]
            {
                (AfipScrapNextAction.Done, "Factura 1-101 cerrada. Permisos: 24001EC01000001A"),
                (AfipScrapNextAction.Retry, "La factura 1-999 todavía no figura en AFIP"),
                (AfipScrapNextAction.Done, "Factura 1-102 cerrada. Permisos: 24001EC01000002B")
            }, Conexion.Query<FacturaModel>("SELECT * FROM facturas ORDER BY id").Select(x => (x.NextAction, x.ResultMessage)));
            // Every row, 1-102 included, must have been attempted in this run, with one second
            // allowed before Inicio.
            Assert.All(Conexion.Query<DateTime>("SELECT lastattempt FROM facturas"), x => Assert.True(x >= Inicio.AddSeconds(-1)));
            // The second permiso is expected to wait on 1-999, the one factura left pending.
            Assert.Equal(new[]
            {
                (AfipScrapNextAction.Done, "Permiso 24001EC01000001A cerrado"),
                (AfipScrapNextAction.Retry, "Tiene facturas pendientes: 1-999")
            }, Conexion.Query<PermisoEmbarqueModel>("SELECT * FROM permisos ORDER BY id").Select(x => (x.NextAction, x.ResultMessage)));
            // The (.|\n) parts span line breaks. The mail must carry the subject CierreFactura and
            // include 1-102's row.
            Assert.Matches("To: sistemas@empresa.example(.|\n)*Subject: CierreFactura(.|\n)*<td>1</td><td>102</td>", Smtp.Texto);
        }
    }
}

/*
 * Checks ScrapDA's queries and updates against the test database, which the constructor reseeds
 * before each test.
 */
using Alpha.Scrap.AfipShared;
using Alpha.Scrap.AfipShared.Models;
using Dapper;
using System;
using System.Linq;
using Xunit;

namespace Alpha.Scrap.Tests
{
    public class ScrapDATests
    {
        readonly ScrapDA DA = new ScrapDA(BaseDePrueba.ConnectionString);

        public ScrapDATests()
        {
            // nextaction follows enum order (0 Try, 1 Retry, 2 ActionRequired, 3 Done), so factura
            // 2 and P2 are the only Done rows.
            using (var Conexion = BaseDePrueba.Recargar())
                Conexion.Execute(@"INSERT INTO facturas (puntoventa, nrofactura, nextaction) VALUES (1, 1, 0), (1, 2, 3), (1, 3, 1), (1, 4, 2);
                    INSERT INTO permisos (nropermiso, nextaction) VALUES ('P1', 0), ('P2', 3), ('P3', 1);
                    INSERT INTO permisofacturas VALUES (1, 1), (1, 2), (3, 3);");
        }

        [Fact]
        public void Pendientes_LeaveOutDone_KeepTheLimit_AndAPermisoGetsOnlyItsOwn()
        {
            Assert.Equal(new[] { 1, 3, 4 }, DA.GetFacturasPendientes(10).Select(x => x.NroFactura));
            // The limit keeps id order: pending nros 1, 3 and 4 are cut to the first two.
            Assert.Equal(new[] { 1, 3 }, DA.GetFacturasPendientes(2).Select(x => x.NroFactura));
            Assert.Equal(new[] { "P1", "P3" }, DA.GetPermisosPendientes(10).Select(x => x.NroPermiso));
            Assert.Equal(new[] { "P1" }, DA.GetPermisosPendientes(1).Select(x => x.NroPermiso));
            // P1 is linked to factura 1, and the Done factura 2 is left out even if it is linked.
            Assert.Equal(new[] { 1 }, DA.GetFacturasPendientes(DA.GetPermisosPendientes(1)[0]).Select(x => x.NroFactura));
        }

        [Fact]
        public void Update_IsReadBack()
        {
            FacturaModel Factura = DA.GetFacturasPendientes(1)[0];
            PermisoEmbarqueModel Permiso = DA.GetPermisosPendientes(1)[0];
            var Intento = new DateTime(2026, 1, 2, 3, 4, 5);
            // ActionRequired keeps both rows pending, so the same first rows are read back below;
            // Done would drop them.
            Factura.NextAction = Permiso.NextAction = AfipScrapNextAction.ActionRequired;
            Factura.LastAttempt = Permiso.LastAttempt = Intento;
            Factura.ResultMessage = Permiso.ResultMessage = "revisar";

            DA.UpdateFactura(Factura);
            DA.UpdatePermiso(Permiso);

            ScrapReportableActionBase[] Leidos = { DA.GetFacturasPendientes(1)[0], DA.GetPermisosPendientes(1)[0] };
            Assert.All(Leidos, x => Assert.Equal((AfipScrapNextAction.ActionRequired, Intento, "revisar"), (x.NextAction, x.LastAttempt, x.ResultMessage)));
        }
    }
}

/*
 * Drives both scrapers against the AfipStandIn.exe server started on port 18089 and checks what
 * each AFIP answer leaves in the model. xUnit builds a new instance per test, so each test gets a
 * fresh server with no sessions or closed facturas, and Dispose kills it.
 */
using Afip.Scrap.CierreFactura.Lib;
using Afip.Scrap.PermisoEmbarque.Lib;
using Alpha.Scrap.AfipShared.Models;
using System;
using System.Collections.Generic;
using Xunit;

namespace Alpha.Scrap.Tests
{
    /// <summary>The scrapers against the AFIP stand-in at this project's AfipUrl, with its afip-data.txt.</summary>
    public class AfipScrapersTests : IDisposable
    {
        const string Cuit = "20111111112";
        readonly Servicio Afip = Servicio.AfipStandIn(18089);
        readonly AfipCierreFactura CierreFactura = new AfipCierreFactura(Cuit, "clave-de-prueba");

        public void Dispose() => Afip.Dispose();

        [Fact]
        public void WrongPassword_GivesActionRequired()
        {
            var Factura = new FacturaModel { PuntoVenta = 1, NroFactura = 101 };

            // A separate scraper with a wrong clave, so the refused login alone decides the
            // result.
            Assert.False(new AfipCierreFactura(Cuit, "otra").TryCerrarFactura(Factura, out _));

            Assert.Equal((AfipScrapNextAction.ActionRequired, "CUIT o clave incorrectos"), (Factura.NextAction, Factura.ResultMessage));
            // Set even though no form was posted.
            Assert.NotNull(Factura.LastAttempt);
        }

        [Fact]
        public void Factura_UnknownAtAfipIsRetried_KnownIsClosedWithItsPermisos()
        {
            var Desconocida = new FacturaModel { PuntoVenta = 1, NroFactura = 999 };
            var Conocida = new FacturaModel { PuntoVenta = 1, NroFactura = 103 };

            Assert.False(CierreFactura.TryCerrarFactura(Desconocida, out _));
            // Same instance as above, so this call reuses the session from the first login.
            Assert.True(CierreFactura.TryCerrarFactura(Conocida, out List<string> Permisos));

            Assert.Equal((AfipScrapNextAction.Retry, "La factura 1-999 todavía no figura en AFIP"), (Desconocida.NextAction, Desconocida.ResultMessage));
            Assert.Equal(AfipScrapNextAction.Done, Conocida.NextAction);
            Assert.Equal(new[] { "24001EC01000002B", "24001EC01000003C" }, Permisos);
        }

        [Fact]
        public void Permiso_WithAFacturaStillOpen_IsRetried()
        {
            // Closes 1-102 first. 1-103, which shares this permiso, stays open and is the factura
            // the message names.
            CierreFactura.TryCerrarFactura(new FacturaModel { PuntoVenta = 1, NroFactura = 102 }, out _);
            var Permiso = new PermisoEmbarqueModel { NroPermiso = "24001EC01000002B" };

            Assert.False(new AfipPermisoEmbarque(Cuit, "clave-de-prueba").TryCerrarPermiso(Permiso));

            Assert.Equal((AfipScrapNextAction.Retry, "El permiso 24001EC01000002B tiene facturas abiertas: 1-103"), (Permiso.NextAction, Permiso.ResultMessage));
        }

        [Fact]
        public void SiteUnreachable_GivesRetryWithTheReason()
        {
            // Kills the server before the call. Dispose then runs again after the test and only
            // waits on the exited process.
            Afip.Dispose();
            var Factura = new FacturaModel { PuntoVenta = 1, NroFactura = 101 };

            CierreFactura.TryCerrarFactura(Factura, out _);

            Assert.Equal(AfipScrapNextAction.Retry, Factura.NextAction);
            Assert.StartsWith("No se pudo conectar con AFIP: ", Factura.ResultMessage);
        }
    }
}

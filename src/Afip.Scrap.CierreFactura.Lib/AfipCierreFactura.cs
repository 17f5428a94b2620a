using Alpha.Scrap.AfipShared;
using Alpha.Scrap.AfipShared.Models;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Afip.Scrap.CierreFactura.Lib
{
    public class AfipCierreFactura : AfipScrapBase
    {
        public AfipCierreFactura(string cuit, string clave) : base(cuit, clave)
        {
        }

        /// <summary>Pide a AFIP el cierre de la factura; devuelve los permisos que AFIP lista para ella.</summary>
        public bool TryCerrarFactura(FacturaModel factura, out List<string> permisosAsociados)
        {
            // permisosAsociados is set even when closing fails: empty if AFIP is unreachable,
            // otherwise every <li> on the reply. Only Done returns true.
            permisosAsociados = Enviar(factura, "factura", new NameValueCollection
            {
                { "puntoVenta", factura.PuntoVenta.ToString() },
                { "nroFactura", factura.NroFactura.ToString() }
            });
            return factura.NextAction == AfipScrapNextAction.Done;
        }
    }
}

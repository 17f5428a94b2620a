/*
 * A factura to close; AfipCierreFactura sends its PuntoVenta and NroFactura.
 */
namespace Alpha.Scrap.AfipShared.Models
{
    public class FacturaModel : ScrapReportableActionBase
    {
        public int PuntoVenta { get; set; }
        public int NroFactura { get; set; }
    }
}

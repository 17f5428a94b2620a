/*
 * A permiso to close; AfipPermisoEmbarque sends only its NroPermiso.
 */
namespace Alpha.Scrap.AfipShared.Models
{
    public class PermisoEmbarqueModel : ScrapReportableActionBase
    {
        public string NroPermiso { get; set; }
    }
}

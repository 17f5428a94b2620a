/*
 * Closes one shipping permit at AFIP by posting its NroPermiso on the permiso form through
 * AfipScrapBase.Enviar. TryCerrarPermiso returns true only when the page's estado was OK, which
 * maps to Done.
 */
using Alpha.Scrap.AfipShared;
using Alpha.Scrap.AfipShared.Models;
using System.Collections.Specialized;

namespace Afip.Scrap.PermisoEmbarque.Lib
{
    public class AfipPermisoEmbarque : AfipScrapBase
    {
        public AfipPermisoEmbarque(string cuit, string clave) : base(cuit, clave)
        {
        }

        /// <summary>Pide a AFIP el cierre del permiso de embarque.</summary>
        public bool TryCerrarPermiso(PermisoEmbarqueModel permiso)
        {
            Enviar(permiso, "permiso", new NameValueCollection { { "nroPermiso", permiso.NroPermiso } });
            return permiso.NextAction == AfipScrapNextAction.Done;
        }
    }
}

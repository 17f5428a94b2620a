/*
 * Logs in to AFIP while no session is kept, then posts each form with that Sesion, so later calls
 * on one instance reuse the login. Enviar stamps the model and posts through Postear. Leer turns
 * the reply page into NextAction, ResultMessage and the returned list items.
 */
using Alpha.Scrap.AfipShared.Models;
using Alpha.UtilidadesCalnonix.GeneralLIb.Models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Alpha.Scrap.AfipShared
{
    /// <summary>El login y el envío de formularios al sitio de AFIP (AfipUrl en los appSettings), comunes a los scrapers.</summary>
    public abstract class AfipScrapBase
    {
        readonly string Cuit;
        readonly string Clave;
        string Sesion;

        protected AfipScrapBase(string cuit, string clave)
        {
            Cuit = cuit;
            Clave = clave;
        }

        /// <summary>Inicia sesión si hace falta, envía el formulario y deja en el modelo lo que respondió AFIP.
        /// Devuelve la lista de la página (para una factura, sus permisos).</summary>
        protected List<string> Enviar(ScrapReportableActionBase Modelo, string Formulario, NameValueCollection Campos)
        {
            // Stamped first, so a refused login or a failed connection still records the attempt.
            Modelo.LastAttempt = DateTime.Now;
            try
            {
                if (Sesion == null)
                {
                    string Login = Postear("login", new NameValueCollection { { "cuit", Cuit }, { "clave", Clave } });
                    // A refused login ends the call with the login page's own estado and mensaje.
                    // Sesion stays null, so the next call logs in again.
                    if (Campo(Login, "estado") != "OK")
                        return Leer(Modelo, Login);
                    Sesion = Campo(Login, "sesion");
                }
                Campos["sesion"] = Sesion;
                return Leer(Modelo, Postear(Formulario, Campos));
            }
            catch (WebException ex)
            {
                // Only connection errors land here: the model is set to retry later and the list
                // comes back empty.
                Modelo.NextAction = AfipScrapNextAction.Retry;
                Modelo.ResultMessage = "No se pudo conectar con AFIP: " + ex.Message;
                return new List<string>();
            }
        }

        static List<string> Leer(ScrapReportableActionBase Modelo, string Html)
        {
            string Estado = Campo(Html, "estado");
            // OK gives Done and ESPERA gives Retry; anything else, even a missing estado, gives
            // ActionRequired.
            Modelo.NextAction = Estado == "OK" ? AfipScrapNextAction.Done
                : Estado == "ESPERA" ? AfipScrapNextAction.Retry
                : AfipScrapNextAction.ActionRequired;
            Modelo.ResultMessage = Campo(Html, "mensaje");
            return Regex.Matches(Html, "<li>(.*?)</li>").Cast<Match>().Select(x => WebUtility.HtmlDecode(x.Groups[1].Value)).ToList();
        }

        /// <summary>
        /// The lazy group stops at line ends. With no match the group is empty, so a missing field
        /// reads as empty.
        /// </summary>
        static string Campo(string Html, string Id) =>
            WebUtility.HtmlDecode(Regex.Match(Html, $"<p id=\"{Id}\">(.*?)</p>").Groups[1].Value);

        static string Postear(string Formulario, NameValueCollection Campos)
        {
            using (var Cliente = new WebClient())
                return Encoding.UTF8.GetString(Cliente.UploadValues(new Uri(new Uri(AppSettings.Instance.GetConfig("AfipUrl")), Formulario), Campos));
        }
    }
}

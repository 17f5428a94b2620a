using Alpha.UtilidadesCalnonix.GeneralLIb.Models;
using System.Collections.Generic;
using System.Net.Mail;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util
{
    public class MailHelper
    {
        MailAddress From;
        SmtpClient Cliente;

        /// <summary>Envía desde la cuenta de reportes (MailReportesMoa) por el servidor SMTP de SmtpHost y SmtpPort.</summary>
        public static MailHelper BuildReportesMoaMailHelper(string appName) => new MailHelper
        {
            From = new MailAddress(AppSettings.Instance.GetConfig("MailReportesMoa"), appName),
            Cliente = new SmtpClient(AppSettings.Instance.GetConfig("SmtpHost"), int.Parse(AppSettings.Instance.GetConfig("SmtpPort")))
        };

        /// <summary>Envía un mail HTML a las direcciones dadas; un error del servidor se lanza.</summary>
        public void Send(string body, string subject, IEnumerable<string> to)
        {
            using (var Mensaje = new MailMessage { From = From, Subject = subject, Body = body, IsBodyHtml = true })
            {
                // An entry with commas adds several addresses, and a malformed one throws
                // FormatException.
                foreach (string Destino in to)
                    Mensaje.To.Add(Destino);
                // With no recipients SmtpClient throws. The client is reused across sends and
                // never disposed here.
                Cliente.Send(Mensaje);
            }
        }
    }
}

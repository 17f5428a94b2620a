// Stand-in for the AFIP web site, which can't be had here: an HttpListener server that answers the scrapers'
// forms (login, factura, permiso) from its data file (afip-data.txt) and what it was sent, in pages of
// <p id="estado"> (OK, ESPERA or RECHAZADO), <p id="mensaje">, <p id="sesion"> and a <ul> of permisos.
// Usage: mono AfipStandIn.exe http://127.0.0.1:8089/ afip-data.txt
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace AfipStandIn
{
    internal static class Program
    {
        static readonly Dictionary<string, string> Login = new Dictionary<string, string>();
        static readonly Dictionary<string, string[]> PermisosPorFactura = new Dictionary<string, string[]>();
        static readonly HashSet<string> FacturasCerradas = new HashSet<string>();
        static readonly HashSet<string> Sesiones = new HashSet<string>();

        static void Main(string[] args)
        {
            foreach (string[] Partes in File.ReadAllLines(args[1]).Where(x => x.Trim() != "" && !x.StartsWith("#"))
                .Select(x => x.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)))
                if (Partes[0] == "factura")
                    PermisosPorFactura[Partes[1] + "-" + Partes[2]] = Partes.Skip(3).ToArray();
                else
                    Login[Partes[0]] = Partes[1];
            var Listener = new HttpListener();
            Listener.Prefixes.Add(args[0]);
            Listener.Start();
            Console.WriteLine("AFIP stand-in listening on " + args[0]);
            while (true)
            {
                HttpListenerContext Contexto = Listener.GetContext();
                using (var Lector = new StreamReader(Contexto.Request.InputStream))
                {
                    byte[] Pagina = Encoding.UTF8.GetBytes(Responder(Contexto.Request.Url.AbsolutePath.Trim('/'), HttpUtility.ParseQueryString(Lector.ReadToEnd())));
                    Contexto.Response.ContentType = "text/html; charset=utf-8";
                    Contexto.Response.OutputStream.Write(Pagina, 0, Pagina.Length);
                    Contexto.Response.Close();
                }
            }
        }

        static string Responder(string Formulario, NameValueCollection Campos)
        {
            if (Formulario == "login")
            {
                if (Campos["cuit"] != Login["cuit"] || Campos["clave"] != Login["clave"])
                    return Pagina("RECHAZADO", "CUIT o clave incorrectos");
                string Sesion = Guid.NewGuid().ToString("N");
                Sesiones.Add(Sesion);
                return Pagina("OK", "Sesión iniciada", Sesion);
            }
            if (!Sesiones.Contains(Campos["sesion"] ?? ""))
                return Pagina("RECHAZADO", "Sesión inválida");
            if (Formulario == "factura")
            {
                string Factura = Campos["puntoVenta"] + "-" + Campos["nroFactura"];
                if (!PermisosPorFactura.TryGetValue(Factura, out string[] Permisos))
                    return Pagina("ESPERA", $"La factura {Factura} todavía no figura en AFIP");
                string Estado = FacturasCerradas.Add(Factura) ? "cerrada" : "ya estaba cerrada";
                return Pagina("OK", $"Factura {Factura} {Estado}. Permisos: {string.Join(", ", Permisos)}", null, Permisos);
            }
            string Permiso = Campos["nroPermiso"];
            List<string> Facturas = PermisosPorFactura.Where(x => x.Value.Contains(Permiso)).Select(x => x.Key).ToList();
            List<string> Abiertas = Facturas.Where(x => !FacturasCerradas.Contains(x)).ToList();
            if (!Facturas.Any())
                return Pagina("RECHAZADO", $"Ninguna factura declara el permiso {Permiso}");
            if (Abiertas.Any())
                return Pagina("ESPERA", $"El permiso {Permiso} tiene facturas abiertas: {string.Join(", ", Abiertas)}");
            return Pagina("OK", $"Permiso {Permiso} cerrado");
        }

        static string Pagina(string Estado, string Mensaje, string Sesion = null, string[] Permisos = null) =>
            $"<html><body><p id=\"estado\">{Estado}</p><p id=\"mensaje\">{WebUtility.HtmlEncode(Mensaje)}</p><p id=\"sesion\">{Sesion}</p>" +
            $"<ul>{string.Concat((Permisos ?? new string[0]).Select(x => "<li>" + WebUtility.HtmlEncode(x) + "</li>"))}</ul></body></html>";
    }
}

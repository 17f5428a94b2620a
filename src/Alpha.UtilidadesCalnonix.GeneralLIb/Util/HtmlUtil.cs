using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util
{
    public static class HtmlUtil
    {
        /// <summary>El encabezado de un mail de reporte: el título sobre el color dado.</summary>
        public static string TableTemplate(string titulo, bool esError, string colorHex) =>
            $"<h3 style=\"color:#ffffff;background-color:{colorHex}\">{(esError ? "ERROR: " : "")}{WebUtility.HtmlEncode(titulo)}</h3>";

        /// <summary>Una tabla con las propiedades públicas del tipo propio de los items y una fila por item.</summary>
        public static string ToHtmlTable(IEnumerable<object> items)
        {
            // Columns come from the first item's runtime type, and items is enumerated twice. An
            // empty sequence gives a table with one empty row.
            PropertyInfo[] Propiedades = items.FirstOrDefault()?.GetType().GetProperties() ?? new PropertyInfo[0];
            string Fila(string Celda, IEnumerable<string> Valores) =>
                "<tr>" + string.Concat(Valores.Select(x => $"<{Celda}>{WebUtility.HtmlEncode(x)}</{Celda}>")) + "</tr>";
            return "<table border=\"1\">" + Fila("th", Propiedades.Select(x => x.Name))
                + string.Concat(items.Select(Item => Fila("td", Propiedades.Select(x => Convert.ToString(x.GetValue(Item)))))) + "</table>";
        }
    }
}

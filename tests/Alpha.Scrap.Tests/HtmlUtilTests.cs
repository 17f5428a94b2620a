/*
 * Checks HtmlUtil.ToHtmlTable on one factura held in a list of the base type.
 */
using Alpha.Scrap.AfipShared.Models;
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using System.Collections.Generic;
using Xunit;

namespace Alpha.Scrap.Tests
{
    public class HtmlUtilTests
    {
        [Fact]
        public void ToHtmlTable_ShowsTheItemsOwnPropertiesAndEncodesValues()
        {
            // The list is typed as the base class, yet the columns come from the first item's
            // runtime type, so PuntoVenta and NroFactura appear. The enum prints by name and '<'
            // is encoded.
            var Items = new List<ScrapReportableActionBase>
            {
                new FacturaModel { PuntoVenta = 1, NroFactura = 102, NextAction = AfipScrapNextAction.Retry, ResultMessage = "a < b" }
            };

            string Html = HtmlUtil.ToHtmlTable(Items);

            Assert.Contains("<th>PuntoVenta</th><th>NroFactura</th>", Html);
            Assert.Contains("<th>ResultMessage</th>", Html);
            Assert.Contains("<td>1</td><td>102</td>", Html);
            Assert.Contains("<td>Retry</td>", Html);
            Assert.Contains("<td>a &lt; b</td>", Html);
        }
    }
}

/*
 * Closes pending invoices and then pending shipping permits through two scraping clients, saving
 * each item's outcome and reporting the items it retried. Main sets up networking, mail, data
 * access, the retry interval and logging, and must do so before either pass runs, because both
 * passes use those static fields. Each pass loads pending items, attempts those marked Try or
 * whose Retry delay has expired, and writes every result back through DA. It then hands the items
 * left as ActionRequired, plus those it retried, to ReportResults. A permit is held back while DA
 * still reports pending invoices for it.
 */
using Afip.Scrap.CierreFactura.Lib;
using Afip.Scrap.PermisoEmbarque.Lib;
using Alpha.Scrap.AfipShared;
using Alpha.Scrap.AfipShared.Models;
using Alpha.Scrap.CierreFacturasPermisos.Properties;
using Alpha.Utilidades.General;
using Alpha.Utilidades.General.Entidades.WebService.Enums;
using Alpha.UtilidadesCalnonix.GeneralLIb.Models;
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Reflection;

namespace Alpha.Scrap.CierreFacturasPermisos
{
    internal class Program
    {
        /// <summary>
        /// Hours that must pass after an item's LastAttempt before a Retry item is attempted again;
        /// ReportResults also uses it as the minimum number of hours between report emails.
        /// </summary>
        static int RetryInterval = 2;
        static MailHelper Mail;
        static ScrapDA DA;
        /// <summary>
        /// Loaded once in Main from user settings; while it is null, ReportResults sends no email.
        /// </summary>
        static DateTime? LastEmailTime = null;

        static void Main()
        {
            // ServicePointManager settings are process-wide, so they are set here before any
            // scraping client opens a connection.
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Mail = MailHelper.BuildReportesMoaMailHelper(Assembly.GetExecutingAssembly().GetName().Name);
            DA = new ScrapDA(AppSettings.Instance.GetConfig("ConnectionStringProd"));
            // A missing or non-numeric setting keeps the default of 2; a setting of "6" gives 6
            // hours.
            RetryInterval = int.TryParse(AppSettings.Instance.GetConfig("RetryInterval"), out int res) ? res : RetryInterval;
            LogUtil.ConfigurarLog(Assembly.GetExecutingAssembly().GetName().Name);
            LogsUtils.Loguear("CuitPelvebex: " + Const.CuitPelvebex);
            LogsUtils.Loguear("PassPelvebex: ****");
            LogsUtils.Loguear($"{nameof(RetryInterval)}: {RetryInterval}");
            Settings.Default.Save();
            // The settings property is a non-nullable DateTime, so from here on LastEmailTime
            // always holds a value.
            LastEmailTime = Settings.Default.LastEmailTime;
            // Each pass catches its own exceptions, so a failure while closing invoices still lets
            // the permit pass run.
            CerrarFacturas();
            CerrarPermisos();
        }

        private static void CerrarFacturas()
        {
            try
            {
                AfipCierreFactura CierreFactura = new AfipCierreFactura(Const.CuitPelvebex, Const.PassPelvebex);
                IEnumerable<FacturaModel> Facturas = DA.GetFacturasPendientes(100);
                // Invoices attempted under Retry in this run; ReportResults emails this list.
                var RecentlyRetried = new List<ScrapReportableActionBase>();
                LogsUtils.Loguear($"Facturas pendientes ({Facturas.Count()}): {string.Join(", ", Facturas.Select(x => x.PuntoVenta + "-" + x.NroFactura))}");

                // The closing attempt fills the invoice's ResultMessage and status, and the
                // updated invoice is saved right away, so earlier results are kept even if a later
                // invoice throws.
                void TryCerrar(FacturaModel Factura, List<string> PermisosAsociados)
                {
                    CierreFactura.TryCerrarFactura(Factura, out PermisosAsociados);
                    LogsUtils.Loguear("ResultMessage: " + Factura.ResultMessage + ".");
                    DA.UpdateFactura(Factura);
                }

                foreach (FacturaModel Factura in Facturas)
                {
                    // A per-invoice try block logs the failure and moves on to the next invoice.
                    try
                    {
                        LogsUtils.Loguear("Factura " + Factura.PuntoVenta + "-" + Factura.NroFactura);
                        List<string> PermisosAsociados = new List<string>();
                        if (Factura.NextAction == AfipScrapNextAction.Try)
                        {
                            TryCerrar(Factura, PermisosAsociados);
                        }
                        else if (Factura.NextAction == AfipScrapNextAction.Retry)
                        {
                            // An invoice marked Retry with no LastAttempt is neither attempted nor
                            // added to RecentlyRetried in this pass.
                            if (Factura.LastAttempt != null)
                            {
                                TimeSpan Diff = DateTime.Now - (DateTime)Factura.LastAttempt;
                                // With RetryInterval 2, an attempt made 1.5 hours ago is skipped
                                // and one made 2.5 hours ago is retried; exactly 2 hours is still
                                // skipped because of the <= test.
                                if (Diff.TotalHours <= RetryInterval)
                                {
                                    LogsUtils.Loguear($"Latest attempt was too recent {Factura.LastAttempt}: skipping.");
                                    continue;
                                }
                                else
                                {
                                    TryCerrar(Factura, PermisosAsociados);
                                    RecentlyRetried.Add(Factura);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogsUtils.Loguear(null, TipoLogEnum.Error, inner: ex);
                    }
                }
                // The filter runs after the loop, so it sees the NextAction values as left by this
                // run's attempts.
                ReportResults(Facturas.Where(x => x.NextAction == AfipScrapNextAction.ActionRequired), RecentlyRetried, "CierreFactura", TableColorHex: "#ec03fc");
            }
            catch (Exception ex)
            {
                LogsUtils.Loguear(null, TipoLogEnum.Error, inner: ex);
            }
        }

        private static void CerrarPermisos()
        {
            try
            {
                AfipPermisoEmbarque CierrePermiso = new AfipPermisoEmbarque(Const.CuitPelvebex, Const.PassPelvebex);
                IEnumerable<PermisoEmbarqueModel> Permisos = DA.GetPermisosPendientes(100);
                // Permits attempted under Retry in this run; ReportResults emails this list.
                var RecentlyRetried = new List<ScrapReportableActionBase>();
                LogsUtils.Loguear($"Permisos pendientes ({Permisos.Count()}): {string.Join(", ", Permisos.Select(x => x.NroPermiso))}");
                void TryCerrar(PermisoEmbarqueModel Permiso)
                {
                    CierrePermiso.TryCerrarPermiso(Permiso);
                    LogsUtils.Loguear("ResultMessage: " + Permiso.ResultMessage);
                    DA.UpdatePermiso(Permiso);
                }
                foreach (PermisoEmbarqueModel Permiso in Permisos)
                {
                    try
                    {
                        LogsUtils.Loguear("Permiso " + Permiso.NroPermiso);
                        // A blocking check runs before NextAction is read, so any permit with
                        // pending invoices is set to Retry, given a message listing them, saved
                        // and skipped, whatever its earlier state.
                        IEnumerable<FacturaModel> FacturasPendientes = DA.GetFacturasPendientes(Permiso);
                        if (FacturasPendientes.Any())
                        {
                            Permiso.ResultMessage = "Tiene facturas pendientes: " + string.Join(", ", FacturasPendientes.Select(x => x.PuntoVenta + "-" + x.NroFactura));
                            LogsUtils.Loguear("ResultMessage: " + Permiso.ResultMessage + ".");
                            Permiso.NextAction = AfipScrapNextAction.Retry;
                            DA.UpdatePermiso(Permiso);
                            continue;
                        }
                        else if (Permiso.NextAction == AfipScrapNextAction.Try)
                        {
                            TryCerrar(Permiso);
                        }
                        else if (Permiso.NextAction == AfipScrapNextAction.Retry)
                        {
                            // A Retry permit with no LastAttempt falls through and is attempted at
                            // once; only a recent LastAttempt defers it.
                            if (Permiso.LastAttempt != null)
                            {
                                TimeSpan Diff = DateTime.Now - (DateTime)Permiso.LastAttempt;
                                // For example, RetryInterval 2 and a last attempt 3 hours ago
                                // means the permit is closed again and added to RecentlyRetried.
                                if (Diff.TotalHours <= RetryInterval)
                                {
                                    LogsUtils.Loguear($"Latest attempt was too recent {Permiso.LastAttempt}: skipping.");
                                    continue;
                                }
                            }
                            TryCerrar(Permiso);
                            RecentlyRetried.Add(Permiso);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogsUtils.Loguear(null, TipoLogEnum.Error, inner: ex);
                    }
                }
                // ActionRequired permits go to the error log, and the retried ones go to the
                // email.
                ReportResults(Permisos.Where(x => x.NextAction == AfipScrapNextAction.ActionRequired), RecentlyRetried, "CierrePermisosEmbarque", TableColorHex: "#4c6daf");
            }
            catch (Exception ex)
            {
                LogsUtils.Loguear(null, TipoLogEnum.Error, inner: ex);
            }
        }

        /// <summary>
        /// Logs the counts, emails an HTML table of the retried items when enough time has passed
        /// since the last email, and logs the ActionRequired count as an error. TableColorHex is
        /// passed to the table header template.
        /// </summary>
        private static void ReportResults(IEnumerable<ScrapReportableActionBase> ToNotify, IEnumerable<ScrapReportableActionBase> RecentlyRetried, string ActionName, string TableColorHex = "#ec03fc")
        {
            LogsUtils.Loguear($"Report results, ToNotify: {ToNotify.Count()}, RecentlyRetried: {RecentlyRetried.Count()}");
            // An email needs at least one retried item and a known last send time.
            if (RecentlyRetried.Any() && LastEmailTime is DateTime _LastEmailTime)
            {
                // With RetryInterval 2, a last email 3 hours ago allows a send and one 1 hour ago
                // does not. The comparison uses the value loaded in Main.
                if ((DateTime.Now - _LastEmailTime).TotalHours > RetryInterval)
                {
                    // The header carries the action name, the file version of the calling
                    // assembly, the ActionRequired count and the retried count, followed by one
                    // table row per retried item.
                    string Body =
                        HtmlUtil.TableTemplate($"{ActionName} v.{FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion}. " +
                        $"Total encontrado: {ToNotify.Count()}. " +
                        $"Quedaron pendientes: {RecentlyRetried.Count()}",
                        false,
                        TableColorHex) + HtmlUtil.ToHtmlTable(RecentlyRetried);
                    Mail.Send(Body, ActionName, new[] { "sistemas@empresa.example" });
                    // The send time is written only to persisted user settings, which a later run
                    // reads in Main; the static LastEmailTime is left unchanged.
                    Settings.Default.LastEmailTime = DateTime.Now;
                    Settings.Default.Save();
                }
            }

            // ActionRequired items are only counted in the log; they are not emailed.
            if (ToNotify.Any())
            {
                LogsUtils.Loguear($"Hubo {ToNotify.Count()} errores al procesar {ActionName}.", TipoLogEnum.Error);
            }
        }
    }
}

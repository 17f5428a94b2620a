/*
 * Configures log4net for the whole process: every logger writes date, padded level and message to
 * the console and appends them to appName.log.
 */
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util
{
    public static class LogUtil
    {
        /// <summary>Loguea a la consola y al archivo appName.log, junto al programa.</summary>
        public static void ConfigurarLog(string appName)
        {
            var Layout = new PatternLayout("%date %-5level %message%newline");
            var Consola = new ConsoleAppender { Layout = Layout };
            var Archivo = new FileAppender { File = appName + ".log", AppendToFile = true, Layout = Layout };
            // Applies the properties set above; the file appender opens its file here.
            Consola.ActivateOptions();
            Archivo.ActivateOptions();
            BasicConfigurator.Configure(Consola, Archivo);
        }
    }
}

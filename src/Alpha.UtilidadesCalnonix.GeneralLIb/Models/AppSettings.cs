using System.Configuration;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Models
{
    public class AppSettings
    {
        public static AppSettings Instance { get; } = new AppSettings();

        /// <summary>El valor de la clave en los appSettings del programa, o null si no está.</summary>
        public string GetConfig(string key) => ConfigurationManager.AppSettings[key];
    }
}

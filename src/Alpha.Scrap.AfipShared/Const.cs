using Alpha.UtilidadesCalnonix.GeneralLIb.Models;

namespace Alpha.Scrap.AfipShared
{
    public static class Const
    {
        /// <summary>El login de la empresa en AFIP, de los appSettings.</summary>
        public static string CuitPelvebex => AppSettings.Instance.GetConfig("CuitPelvebex");
        /// <summary>
        /// Both are read on every access and are null when the key is absent.
        /// </summary>
        public static string PassPelvebex => AppSettings.Instance.GetConfig("PassPelvebex");
    }
}

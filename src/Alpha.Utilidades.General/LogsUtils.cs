using Alpha.Utilidades.General.Entidades.WebService.Enums;
using log4net;
using System;

namespace Alpha.Utilidades.General
{
    public static class LogsUtils
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(LogsUtils));

        /// <summary>Escribe el mensaje, y la excepción si la hay, al nivel que indica el tipo.</summary>
        public static void Loguear(string mensaje, TipoLogEnum tipo = TipoLogEnum.Info, Exception inner = null)
        {
            // Only Error logs at error level. Every other value, present or added later, logs as
            // Info.
            if (tipo == TipoLogEnum.Error)
                Log.Error(mensaje, inner);
            else
                Log.Info(mensaje, inner);
        }
    }
}

/*
 * LogsUtils.Loguear logs Error at error level and Info at info level.
 */
namespace Alpha.Utilidades.General.Entidades.WebService.Enums
{
    public enum TipoLogEnum
    {
        Info,
        Error
    }
}

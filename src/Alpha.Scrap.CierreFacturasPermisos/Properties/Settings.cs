namespace Alpha.Scrap.CierreFacturasPermisos.Properties
{
    internal sealed partial class Settings
    {

    }
}

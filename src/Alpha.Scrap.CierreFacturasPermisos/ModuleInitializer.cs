namespace System.Runtime.CompilerServices
{
    /// <summary>C# 9's module initializer attribute, which net48 lacks.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Alpha.Scrap.CierreFacturasPermisos
{
    internal static class ModuleInitializer
    {
        /// <summary>Costura: resuelve las dependencias desde los recursos del exe antes de que se necesite alguna.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize() => Costura.AssemblyLoader.Attach();
    }
}

using System.Reflection;
using VeldaNix.LibCs;

namespace CompanionService.Library
{
    public static class ModuleInfo
    {
        static readonly AppModuleInfo info = new AppModuleInfo(Assembly.GetExecutingAssembly());

        public static string FullVersion
        {
            get { return info.FullVersion; }
        }

        public static string LongVersion
        {
            get { return "Companion Service library v" + FullVersion; }
        }
    }
}

namespace CompanionService.Library.Reader
{
    /// <summary>Holds no member: it gives the namespace that the tray imports a type</summary>
    static class NamespaceDoc
    {
    }
}

namespace CompanionService.Installation
{
    /// <summary>Holds no member: it gives the namespace that the status form imports a type</summary>
    static class NamespaceDoc
    {
    }
}

namespace VeldaNix.LibCs.Translations
{
    /// <summary>
    /// Holds the VeldaNix.LibCs.Translations namespace, which callers import (ConfigFile.cs of VeldaNix.DrariLio.Config) while using
    /// nothing of it: the translation itself is T._ in the root namespace.
    /// </summary>
    internal static class TranslationsNamespace
    {
    }
}

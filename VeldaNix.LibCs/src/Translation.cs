namespace VeldaNix.LibCs
{
    /// <summary>
    /// Translation of the user texts. No catalog ships with the product, so the text is its own
    /// translation; the arguments, when given, are then formatted in.
    /// </summary>
    public static class T
    {
        public static string _(string text, params object[] args)
        {
            string translated = Translation.T(text);
            return (args != null && args.Length > 0) ? string.Format(translated, args) : translated;
        }
    }

    /// <summary>Older form of T._, without arguments.</summary>
    public static class Translation
    {
        public static string T(string text)
        {
            return text;
        }
    }
}

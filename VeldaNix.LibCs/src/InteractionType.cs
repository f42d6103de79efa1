namespace VeldaNix.LibCs
{
    public enum InteractionType
    {
        KO,
        Error
    }
}

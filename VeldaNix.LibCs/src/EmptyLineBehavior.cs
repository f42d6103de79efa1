/*
 * Declares one enum whose members number 0 through 3 in order.
 */
namespace VeldaNix.LibCs
{
    /// <summary>
    /// An unset field of this type defaults to NoColumns.
    /// </summary>
    public enum EmptyLineBehavior { NoColumns, EmptyColumn, Ignore, EndOfFile };
}

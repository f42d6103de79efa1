/*
 * Three message levels; the default implementation forwards each to the matching Logger method.
 */
namespace VeldaNix.PCSC.CardHelpers
{
    /// <summary>
    /// Interface that the helpers will use to display events
    /// </summary>
    public interface IUserInteraction
    {
        void Error(string message);
        void Warning(string message);
        void Info(string message);
    }
}

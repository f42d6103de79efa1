/*
 * Passes error, warning and information messages straight to the matching Logger methods, and
 * offers a shared instance created on first use.
 */
using VeldaNix.LibCs;

namespace VeldaNix.PCSC.CardHelpers
{
    public class DefaultUserInteraction : IUserInteraction
    {
        /// <summary>
        /// Holds the shared instance; it stays null until Instance is first read.
        /// </summary>
        static DefaultUserInteraction _Instance;

        public void Error(string message)
        {
            Logger.Error(message);
        }

        public void Warning(string message)
        {
            Logger.Warning(message);
        }

        public void Info(string message)
        {
            Logger.Info(message);
        }

        public static DefaultUserInteraction Instance
        {
            get {
                if (_Instance == null)
                {
                    _Instance = new DefaultUserInteraction();
                }
                return _Instance;
            }
        }
    }
}

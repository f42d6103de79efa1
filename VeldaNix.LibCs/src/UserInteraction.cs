/*
 * Holds the last interaction message and its type in one shared instance from Default; SetMessage
 * formats, stores and logs text, and Message and Type read back what the last call stored.
 */
using System;

namespace VeldaNix.LibCs
{
    public sealed class StoredInteraction : TextMessageInteraction
    {
        private static readonly StoredInteraction defaultInstance = new StoredInteraction();
        private InteractionType type;
        private string message;

        private StoredInteraction()
        {
        }

        public static StoredInteraction Default
        {
            get { return defaultInstance; }
        }

        public void SetMessage(InteractionType type, string format, params object[] args)
        {
            this.type = type;
            // If formatting throws FormatException, type is already changed but message keeps its
            // old value.
            this.message = string.Format(format, args);

            Logger.Debug("[{0}] {1}", type.ToString(), this.message);
        }

        public string Message()
        {
            // Null until SetMessage first runs.
            return this.message;
        }

        public InteractionType Type()
        {
            return this.type;
        }
    }

    public interface TextMessageInteraction
    {
        void SetMessage(InteractionType type, string format, params object[] args);
    }
}

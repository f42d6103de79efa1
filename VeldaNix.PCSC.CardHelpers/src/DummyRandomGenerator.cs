/*
 * Produces predictable bytes from a counter that each Get advances, so Set and Reset choose where
 * the next sequence starts.
 */
namespace VeldaNix.PCSC.CardHelpers
{
    /// <summary>
    /// Generates an array of non-random bytes (to be used ONLY FOR TEST)
    /// </summary>
    public class DummyRandomGenerator : IRandomGenerator
    {
        byte state;

        public DummyRandomGenerator()
        {
            state = 0;
        }

        public void Set(byte state)
        {
            this.state = state;
        }

        public void Reset()
        {
            state = 0;
        }

        public byte[] Get(int length)
        {
            byte[] v = new byte[length];

            for (int i = 0; i < v.Length; i++)
                v[i] = state++;

            return v;
        }
    }
}

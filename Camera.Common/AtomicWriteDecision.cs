using System.Linq;

namespace Camera.Common
{
    public sealed class AtomicWriteDecision<T> {
        public AtomicWriteDecision()
        {
        }

        /// <summary>
        /// Writes the first <paramref name="count"/> bytes of <paramref name="newBytesOrNull"/>
        /// (nothing when it is null) and returns <paramref name="result"/>.
        /// </summary>
        public AtomicWriteDecision(byte[] newBytesOrNull, T result, int count)
        {
            NewBytesOrNull = newBytesOrNull == null || count == newBytesOrNull.Length
                ? newBytesOrNull
                : newBytesOrNull.Take(count).ToArray();
            Result = result;
        }

        public T Result { get; set; }

        /// <summary>
        /// Null means nothing is written; otherwise these bytes replace the stored content.
        /// </summary>
        public byte[] NewBytesOrNull { get; set; }
    }
}

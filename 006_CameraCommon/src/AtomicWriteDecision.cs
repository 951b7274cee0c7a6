namespace Camera.Common
{
    public sealed class AtomicWriteDecision<T> {
        public T Result { get; set; }

        /// <summary>
        /// Null means nothing is written; otherwise these bytes replace the stored content.
        /// </summary>
        public byte[] NewBytesOrNull { get; set; }
    }
}

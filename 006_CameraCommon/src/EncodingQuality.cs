namespace Camera.Common
{
    /// <summary>
    /// Encoder quality level. The value is the level itself (cast to and from int), within the
    /// QualityRange of the encoder capability, for example 0 to 10.
    /// </summary>
    public enum EncodingQuality
    {
    }
}

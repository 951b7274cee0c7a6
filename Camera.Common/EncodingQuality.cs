namespace Camera.Common
{
    /// <summary>
    /// Encoder quality level. The value is the level itself (cast to and from int), within the
    /// QualityRange of the encoder capability, 0 to 10.
    /// </summary>
    public enum EncodingQuality
    {
        Level0 = 0,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
        Level5 = 5,
        Level6 = 6,
        Level7 = 7,
        Level8 = 8,
        Level9 = 9,
        Level10 = 10
    }
}

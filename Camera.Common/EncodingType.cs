namespace Camera.Common
{
    /// <summary>
    /// Video encodings. The first three follow the ONVIF video encodings (JPEG, MPEG4, H264);
    /// MPEG2 is what a probed stream may report.
    /// </summary>
    public enum EncodingType
    {
        Jpeg = 0,
        Mpeg4,
        H264,
        H265,
        MPEG2,
    }
}

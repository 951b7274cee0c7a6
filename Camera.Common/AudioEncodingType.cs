namespace Camera.Common
{
    /// <summary>
    /// Audio encodings. G711, G726 and AAC follow the ONVIF audio encodings; MP3 and OTHER are what
    /// a probed stream may report.
    /// </summary>
    public enum AudioEncodingType
    {
        G711 = 0,
        G726,
        AAC,
        MP3,
        OTHER,
    }
}

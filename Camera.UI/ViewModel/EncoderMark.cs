namespace Camera.UI.ViewModel
{
    /// <summary>
    /// The mark a running profile shows for its encoder (see EncoderMarkConverter): not started,
    /// no mark, hardware, partly hardware, software (CPU) or passed through directly.
    /// </summary>
    public enum EncoderMark
    {
        NotStarted,
        NoMark,
        HW,
        Partial,
        CPU,
        Direct
    }
}

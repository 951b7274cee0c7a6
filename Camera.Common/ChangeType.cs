namespace Camera.Common
{
    /// <summary>
    /// The kind of change seen on the capture devices (displays, webcams, windows).
    /// </summary>
    public enum ChangeType
    {
        Unknown = 0,
        Add,
        Remove,
        Videorecord,
    }
}

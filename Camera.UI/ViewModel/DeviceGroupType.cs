namespace Camera.UI.ViewModel
{
    /// <summary>
    /// The group of builders the custom input source dialog shows: sources from outside the
    /// machine, an area of the desktop, or a mix of existing sources.
    /// </summary>
    internal enum DeviceGroupType
    {
        External = 0,
        Area,
        Mixer,
    }
}

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation
{
    /// <summary>
    /// Names of the 10000x10000 pseudo resolutions that stand for "the size the source delivers"
    /// in the Media Foundation controller types' resolution lists.
    /// </summary>
    internal static class MfUwpDynamicResolutionNames
    {
        public const string AppDynamicAll = "AppDynamicAll";
        public const string AppDynamicMulOf4 = "AppDynamicMulOf4";
    }

    internal static class MfWebcamDynamicResolutionNames
    {
        public const string WebcamDynamicAll = "WebcamDynamicAll";
        public const string AppDynamicMulOf4 = "AppDynamicMulOf4";
    }
}

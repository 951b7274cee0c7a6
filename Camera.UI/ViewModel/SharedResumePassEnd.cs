namespace Camera.UI.ViewModel
{
    /// <summary>
    /// How one pass of the <see cref="SharedResumeWorker"/> ended.
    /// </summary>
    internal enum SharedResumePassEnd
    {
        Aborted,
        Launched,
        Superseded,
        Stopped
    }
}

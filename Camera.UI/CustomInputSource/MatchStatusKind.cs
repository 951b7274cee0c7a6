namespace Camera.UI.CustomInputSource
{
    /// <summary>
    /// How the app-window match settings fare against the open windows: nothing to check, a
    /// warning (no match, empty text, several windows) or only the selected window matches.
    /// </summary>
    internal enum MatchStatusKind
    {
        None = 0,
        Warning,
        Ok,
    }
}

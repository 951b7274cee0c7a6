namespace Camera.UI.LocalControl
{
    /// <summary>
    /// Whether a media-source write is allowed in the current instance mode (see
    /// <see cref="InstanceModeGate"/>).
    /// </summary>
    internal enum WriteOutcome
    {
        Allowed,
        RejectedManaged,
        RejectedReadOnlyAlias,
        RejectedMediaReadOnly
    }
}

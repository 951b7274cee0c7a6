namespace Camera.UI
{
    /// <summary>
    /// The change asked of a remote (RDP-edited) row of the shared media sources file.
    /// </summary>
    internal enum RemoteRowChange
    {
        Add,
        Edit,
        Remove,
    }

    /// <summary>
    /// What the add/edit dialog or the remove command may do with a row while the list is
    /// read-only over RDP (RemoteFileEdit.CheckDialogChange, CheckRemove).
    /// </summary>
    internal enum RemoteDialogVerdict
    {
        SaveAtConsole,
        SaveRemotely,
        CameraRunning,
        ReadOnly,
        SourceReloaded,
        WrongType,
        NameInUse,
    }

    /// <summary>
    /// How a remote change ended; the default value means nothing was reported.
    /// </summary>
    internal enum RemoteChangeOutcome
    {
        None,
        NotAttempted,
        Refused,
        OthersNotWritten,
        TimedOut,
        Failed,
    }

    /// <summary>
    /// The result of ManagedSnapshotApplier.Apply.
    /// </summary>
    internal enum ApplyOutcome
    {
        Applied,
        SkippedNoSnapshot,
        SkippedAlreadyApplied,
        InvalidBaseline,
        FailedNoChange,
    }

    /// <summary>
    /// Why a saved media source list could not be read (MediaSourcesSerialization.TryDeserialize).
    /// </summary>
    internal enum MediaSourcesDeserializeFailure
    {
        None,
        InvalidContent,
        TypeLoadFailed,
    }

    /// <summary>
    /// The result of the fallback read of a media source list whose first read failed.
    /// </summary>
    internal enum EcInfoFallbackResult
    {
        NotRecovered,
        Recovered,
    }
}

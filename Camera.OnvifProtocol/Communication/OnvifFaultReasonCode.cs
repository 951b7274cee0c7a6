namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// Reasons the Device and Media services give in their faults; the name is sent as the fault
    /// subcode.
    /// </summary>
    internal enum OnvifFaultReasonCode
    {
        CameraIdIsNotModifiable,
        ConfigModify,
        CreationOfUsersIsNotPossible,
        DeletionOfUsersIsNotPossible,
        ModifyingOfUsersIsNotPossible,
        NWProtocolIdentificationFailed,
        NetworkInterfaceModifyFailed,
        NoConfig,
        NoProfile,
        NoSuchService,
        NotBroadcastHostname,
        ProfileExists,
        RequiredElementIsMissing,
        ScopeOverwriteIsNotPossible,
        SettingScopeFailed,
        StreamConflict,
        TimeIsOutOfRange,
        TimeZoneFormatError,
        UserDoesntExist,
        UserIsFixed,
        UserLevelIsNotSupported,
        UserNameIsAlreadyUsed,
    }
}

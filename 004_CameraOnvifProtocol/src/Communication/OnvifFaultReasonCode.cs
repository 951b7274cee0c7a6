namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// Reasons the Device service gives in its faults; the name is sent as the fault subcode.
    /// </summary>
    internal enum OnvifFaultReasonCode
    {
        CameraIdIsNotModifiable,
        CreationOfUsersIsNotPossible,
        DeletionOfUsersIsNotPossible,
        ModifyingOfUsersIsNotPossible,
        NWProtocolIdentificationFailed,
        NetworkInterfaceModifyFailed,
        NoSuchService,
        NotBroadcastHostname,
        RequiredElementIsMissing,
        ScopeOverwriteIsNotPossible,
        SettingScopeFailed,
        TimeIsOutOfRange,
        TimeZoneFormatError,
        UserDoesntExist,
        UserIsFixed,
        UserLevelIsNotSupported,
        UserNameIsAlreadyUsed,
    }
}

/*
 * Holds the display strings for several configuration tabs and for application messages as plain
 * classes that XmlSerializer maps to and from XML. Each public string property becomes a child
 * element with the same name as the property. Most properties stay null unless the XML supplies
 * them. A few have initializers, which act as fallbacks when an older or partial document lacks
 * those elements. None of the classes holds logic, so any behaviour comes from whatever code fills
 * or reads these strings.
 */
using System;
using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace Theming.Common
{
    /// <summary>
    /// The Serializable attribute covers runtime serialization, while the XmlElement attributes
    /// drive XmlSerializer. XmlSerializer needs a public parameterless constructor, which this
    /// class gets implicitly because it declares none.
    /// </summary>
    [Serializable]
    public class CameraSettingsTab
    {
        /// <summary>
        /// Text and Tooltip properties come in pairs: one holds the visible label and the other the
        /// hover hint for the same control. Renaming a property changes its XML element name, so
        /// XML files written with the old name silently leave the new property null.
        /// </summary>
        [XmlElement] public string CameraModeText { get; set; }
        [XmlElement] public string CameraModeTooltip { get; set; }
        [XmlElement] public string Name { get; set; }
        [XmlElement] public string IpAddressText { get; set; }
        [XmlElement] public string IpAddressTooltip { get; set; }
        /// <summary>
        /// Stored on its own, separate from the address text, so it can be combined with an address
        /// string elsewhere rather than repeated inside every message.
        /// </summary>
        [XmlElement] public string IpAddressNotAvailableSuffix { get; set; }
        [XmlElement] public string MultipleChannelsText { get; set; }
        [XmlElement] public string MultipleChannelsTooltip { get; set; }
        [XmlElement] public string MultipleCamerasText { get; set; }
        [XmlElement] public string MultipleCamerasTooltip { get; set; }
        [XmlElement] public string StopText { get; set; }
        [XmlElement] public string StopTooltip { get; set; }
        [XmlElement] public string StartedCamerasText { get; set; }
        [XmlElement] public string NameColumnText { get; set; }
        [XmlElement] public string OnvifUserText { get; set; }
        [XmlElement] public string OnvifUserTooltip { get; set; }
        [XmlElement] public string UserNameTooltip { get; set; }
        [XmlElement] public string PasswordTooltip { get; set; }
        [XmlElement] public string PortColumnText { get; set; }
        [XmlElement] public string StartText { get; set; }
        [XmlElement] public string StartTooltip { get; set; }
        [XmlElement] public string VideoSourcesColumnText { get; set; }
        /// <summary>
        /// OnlineText and OfflineText are two alternatives for the same status slot. Whatever shows
        /// the status picks one of them rather than showing both.
        /// </summary>
        [XmlElement] public string OnlineText { get; set; }
        [XmlElement] public string OfflineText { get; set; }
        [XmlElement] public string DetailsButtonTooltip { get; set; }
        [XmlElement] public string PreventIdleText { get; set; }
        [XmlElement] public string PreventIdleTooltip { get; set; }
        [XmlElement] public string EnableEventsText { get; set; }
        [XmlElement] public string EnableEventsTooltip { get; set; }
        /// <summary>
        /// These two waiting messages have no tooltip partner, unlike most entries above. Their XML
        /// elements are read only by name, so adding a partner later will not disturb them.
        /// </summary>
        [XmlElement] public string WaitingForSharedCameraPortsText { get; set; }
        [XmlElement] public string WaitingForSavedNetworkAdapterText { get; set; }
        [XmlElement] public string InfoColumnText { get; set; }
        [XmlElement] public string RdpSafeDisconnectText { get; set; }
        [XmlElement] public string RdpSafeDisconnectTooltip { get; set; }
        
        /// <summary>
        /// Below this point the address and watchdog labels follow the same Text/Tooltip pairing. A
        /// missing element in the source XML leaves the property null, not an empty string.
        /// </summary>
        [XmlElement] public string AddressColumnText { get; set; }
        [XmlElement] public string LocalAddressText { get; set; }
        [XmlElement] public string LocalAddressTooltip { get; set; }
        [XmlElement] public string ExternalAddressText { get; set; }
        [XmlElement] public string ExternalAddressTooltip { get; set; }
        [XmlElement] public string ConfigureExternalAddressText { get; set; }
        [XmlElement] public string ConfigureExternalAddressTooltip { get; set; }
        /// <summary>
        /// The watchdog strings have a general pair plus separate pairs for the connected and
        /// failed outcomes. This allows one label per state instead of one string rebuilt at
        /// runtime.
        /// </summary>
        [XmlElement] public string WatchdogText { get; set; }
        [XmlElement] public string WatchdogTooltip { get; set; }
        [XmlElement] public string WatchdogConnectedText { get; set; }
        [XmlElement] public string WatchdogConnectedTooltip { get; set; }
        [XmlElement] public string WatchdogFailedText { get; set; }
        [XmlElement] public string WatchdogFailedTooltip { get; set; }
        /// <summary>
        /// The initializer runs when XmlSerializer constructs the object, before any elements are
        /// read. A document without this element therefore keeps the English default. A document
        /// with an empty element replaces it with an empty string.
        /// </summary>
        [XmlElement] public string WebConfigLinkText { get; set; } = "Open Camera Configuration";
        [XmlElement] public string WebConfigLinkTooltip { get; set; } = "Open the camera's built-in web configuration page in your browser";
        /// <summary>
        /// Despite its name, this property holds sentence text, not an address. It keeps the given
        /// default unless the XML overrides it.
        /// </summary>
        [XmlElement] public string WebConfigLink { get; set; } = "Or click below to configure it in your browser";
        /// <summary>
        /// The hotkey named in this default is plain text. Changing the actual key binding
        /// elsewhere does not update this string.
        /// </summary>
        [XmlElement] public string HotkeyHintText { get; set; } = "Use the Ctrl-H hotkey to hide this window or make it minimized by default";
    }

    /// <summary>
    /// Groups the labels for the tab that chooses which user inputs count as activity, with the
    /// same Text/Tooltip pairing and the same null-when-absent behaviour as the other tab classes.
    /// </summary>
    [Serializable]
    public class ConfigureMotionTab
    {
        /// <summary>
        /// Name appears in each tab class and holds the tab's own caption. Because each class is
        /// separate, the same element name in different sections does not collide.
        /// </summary>
        [XmlElement] public string Name { get; set; }
        [XmlElement] public string HeaderText { get; set; }
        [XmlElement] public string EnableText { get; set; }
        [XmlElement] public string DisableText { get; set; }
        [XmlElement] public string KeyboardText { get; set; }
        [XmlElement] public string KeyboardTooltip { get; set; }
        [XmlElement] public string MouseClickText { get; set; }
        [XmlElement] public string MouseClickTooltip { get; set; }
        [XmlElement] public string MouseMovementText { get; set; }
        [XmlElement] public string MouseMovementTooltip { get; set; }
        /// <summary>
        /// The all-keys and specific-key pairs describe two alternatives under the keyboard option.
        /// Their texts should read as mutually exclusive choices.
        /// </summary>
        [XmlElement] public string KeyboardAllKeysText { get; set; }
        [XmlElement] public string KeyboardAllKeysTooltip { get; set; }
        [XmlElement] public string KeyboardSpecificKeyText { get; set; }
        [XmlElement] public string KeyboardSpecificKeyTooltip { get; set; }
        /// <summary>
        /// The API and video source token pairs sit in the same class as the input sources. Their
        /// labels therefore appear in this tab's element set, not under the options section.
        /// </summary>
        [XmlElement] public string ApiText { get; set; }
        [XmlElement] public string ApiTooltip { get; set; }
        [XmlElement] public string VideoSourceTokenText { get; set; }
        [XmlElement] public string VideoSourceTokenTooltip { get; set; }
    }

    /// <summary>
    /// Labels for the overlay tab. The structure mirrors ConfigureMotionTab: a header, enable and
    /// disable texts, then one Text/Tooltip pair per overlay item.
    /// </summary>
    [Serializable]
    public class ConfigureOverlayTab
    {
        [XmlElement] public string Name { get; set; }
        [XmlElement] public string HeaderText { get; set; }
        [XmlElement] public string EnableText { get; set; }
        [XmlElement] public string DisableText { get; set; }
        [XmlElement] public string CursorText { get; set; }
        [XmlElement] public string CursorTooltip { get; set; }
        [XmlElement] public string TimestampText { get; set; }
        [XmlElement] public string TimestampTooltip { get; set; }
        /// <summary>
        /// CustomTextText is the label of the custom text option; the doubled word comes from
        /// appending the Text suffix to the item name CustomText.
        /// </summary>
        [XmlElement] public string CustomTextText { get; set; }
        [XmlElement] public string CustomTextTooltip { get; set; }
        /// <summary>
        /// The value tooltip and watermark belong to the input box for the custom text itself, not
        /// to its checkbox. The watermark is the placeholder shown while the box is empty.
        /// </summary>
        [XmlElement] public string CustomTextValueTooltip { get; set; }
        [XmlElement] public string CustomTextWatermark { get; set; }
        [XmlElement] public string OverlayColorText { get; set; }
        [XmlElement] public string OverlayColorTooltip { get; set; }
    }

    /// <summary>
    /// Holds message strings rather than control labels, so there is no Text/Tooltip pairing here.
    /// Each property is one whole message, and any needed placeholders would have to be filled in
    /// by code outside this class.
    /// </summary>
    [Serializable]
    public class AppMessages
    {
        /// <summary>
        /// All properties from here to the port messages have no initializer, so a theme XML
        /// lacking one of them yields null for that message.
        /// </summary>
        [XmlElement] public string CantStartCamera { get; set; }
        [XmlElement] public string CriticalError { get; set; }
        [XmlElement] public string ConfirmActivation { get; set; }
        [XmlElement] public string ActivationCompleted { get; set; }
        [XmlElement] public string NewPasswordNotConfirmed { get; set; }
        [XmlElement] public string PasswordChanged { get; set; }
        [XmlElement] public string WrongPassword { get; set; }
        [XmlElement] public string ConfirmDeleteLicense { get; set; }
        [XmlElement] public string LicenseWasImported { get; set; }
        [XmlElement] public string CantImportLicense { get; set; }
        [XmlElement] public string UnlockRequired { get; set; }
        [XmlElement] public string ConfirmExit { get; set; }
        [XmlElement] public string SSLError { get; set; }
        [XmlElement] public string FactoryResetConfirmation { get; set; }
        [XmlElement] public string FactoryResetCompleted { get; set; }
        [XmlElement] public string FactoryResetError { get; set; }
        [XmlElement] public string NoIPAddressesDetected { get; set; }
        [XmlElement] public string UniqueNameRequired { get; set; }
        [XmlElement] public string ConfirmRemoveMediaSource { get; set; }
        [XmlElement] public string CancelProxyLicenseServerRequest { get; set; }
        [XmlElement] public string CantConnectToLicenseServer { get; set; }
        [XmlElement] public string ConfirmResetToDefaultsAction { get; set; }
        [XmlElement] public string AudioCpuUsageWarning { get; set; }
        [XmlElement] public string ControllerTypeChangeConflictScreen { get; set; }
        [XmlElement] public string ConfirmLockNvrChange { get; set; }
        [XmlElement] public string OtherInstanceStarted { get; set; }
        [XmlElement] public string ConfirmUsingH265 { get; set; }
        [XmlElement] public string SubscriptionNotActive { get; set; }
        [XmlElement] public string DeviceLimitReached { get; set; }
        [XmlElement] public string UpnpDiscoveryError { get; set; }
        [XmlElement] public string UpnpGetExternalIpError { get; set; }
        [XmlElement] public string GetExternalIpError { get; set; }
        [XmlElement] public string CantApplyPortForwardingError { get; set; }
        [XmlElement] public string UpnpCantCreateOrValidateError { get; set; }
        [XmlElement] public string CantValidateOpenPortError { get; set; }
        /// <summary>
        /// The element name is taken exactly as the property is spelled, including the lowercase
        /// letter in the middle. XML must use that exact casing, because element matching is case
        /// sensitive.
        /// </summary>
        [XmlElement] public string CantloadGstRtspServerError { get; set; }
        [XmlElement] public string ErrorWhileInitializing { get; set; }
        [XmlElement] public string WmiError { get; set; }
        [XmlElement] public string ConfirmUrlAclReservation { get; set; }
        [XmlElement] public string ConfirmCameraInstanceModeSwitch { get; set; }        
        [XmlElement] public string ConfirmLockSettings { get; set; }
        [XmlElement] public string ConfirmUnlockSettings { get; set; }
        /// <summary>
        /// The two multi-session warnings are split by mode, so each mode can show its own wording
        /// instead of one text with a branch inside it.
        /// </summary>
        [XmlElement] public string MultiSessionOsSharedModeWarning { get; set; }
        [XmlElement] public string MultiSessionOsManagedModeWarning { get; set; }
        [XmlElement] public string CameraInstanceModeSwitchFailedMessage { get; set; }
        /// <summary>
        /// These four port messages are the only entries in this class with initializers. A theme
        /// that predates them still deserializes, and these properties keep the English text shown.
        /// </summary>
        [XmlElement] public string PortInUseByAnotherCamera { get; set; } = "Port already in use by another camera";
        [XmlElement] public string PortInUseByAnotherProgram { get; set; } = "Port already in use by another program";
        [XmlElement] public string PortAlreadyAssignedInCamera { get; set; } = "Port already assigned within camera ranges";
        /// <summary>
        /// Like the three defaults above it, this value is replaced as soon as the XML contains an
        /// element with this name.
        /// </summary>
        [XmlElement] public string PortRangeExhausted { get; set; } = "No available port for selected channel";
    }

    /// <summary>
    /// Labels for the license tab, covering license state, import options, the license server and
    /// subscription fields. Every property without an initializer is null until the XML provides
    /// it.
    /// </summary>
    [Serializable]
    public class LicenseInformationTab
    {
        [XmlElement] public string Name { get; set; }
        [XmlElement] public string LicenseText { get; set; }
        /// <summary>
        /// TrialText and CommercialText are alternative values for the license type slot.
        /// RequiredText, CompletedText, ExpiredText and CorruptedText likewise fill one activation
        /// status slot.
        /// </summary>
        [XmlElement] public string TrialText { get; set; }
        [XmlElement] public string CommercialText { get; set; }
        [XmlElement] public string LicenseSerialTooltip { get; set; }
        [XmlElement] public string LicensePeriodText { get; set; }
        [XmlElement] public string DaysText { get; set; }
        [XmlElement] public string ActivationText { get; set; }
        [XmlElement] public string RequiredText { get; set; }
        [XmlElement] public string RequiredTooltip { get; set; }
        [XmlElement] public string CompletedText { get; set; }
        [XmlElement] public string CompletedTooltip { get; set; }
        [XmlElement] public string ExpiredText { get; set; }
        [XmlElement] public string ExpiredTooltip { get; set; }
        [XmlElement] public string CorruptedText { get; set; }
        [XmlElement] public string CorruptedTooltip { get; set; }
        [XmlElement] public string DeviceIdTooltip { get; set; }
        [XmlElement] public string ValidFromText { get; set; }
        [XmlElement] public string ValidTillText { get; set; }
        [XmlElement] public string ImportButtonText { get; set; }
        [XmlElement] public string ImportButtonTooltip { get; set; }
        [XmlElement] public string ActivateButtonText { get; set; }
        [XmlElement] public string ActivateButtonTooltip { get; set; }
        [XmlElement] public string DeleteButtonText { get; set; }
        [XmlElement] public string DeleteButtonTooltip { get; set; }
        /// <summary>
        /// The import options group lists three import paths, each with its own Text/Tooltip pair:
        /// a license file, a license server and offline activation.
        /// </summary>
        [XmlElement] public string ImportOptionsText { get; set; }
        [XmlElement] public string UseLicenseFileText { get; set; }
        [XmlElement] public string UseLicenseFileTooltip { get; set; }
        [XmlElement] public string BrowseButtonText { get; set; }
        [XmlElement] public string BrowseButtonTooltip { get; set; }
        [XmlElement] public string UseLicenseServerText { get; set; }
        [XmlElement] public string UseLicenseServerTooltip { get; set; }
        [XmlElement] public string UseOfflineActivationText { get; set; }
        [XmlElement] public string UseOfflineActivationTooltip { get; set; }
        [XmlElement] public string CreateActivationRequestButtonText { get; set; }
        [XmlElement] public string LicenseServerUrlTooltip { get; set; }
        [XmlElement] public string CancelImportButtonText { get; set; }
        [XmlElement] public string CancelImportButtonTooltip { get; set; }
        [XmlElement] public string WaitingForLicenseServerText { get; set; }
        [XmlElement] public string LicenseServerConnectionErrorText { get; set; }
        [XmlElement] public string LicenseServerPendingText { get; set; }

        /// <summary>
        /// Stands alone as a third license kind label, alongside TrialText and CommercialText.
        /// </summary>
        [XmlElement] public string PerpetualLicenseText { get; set; }

        /// <summary>
        /// The subscription properties label the serial, secret key and local server inputs. Only
        /// labels and tooltips are held here, never the entered values themselves.
        /// </summary>
        [XmlElement] public string SubscriptionLicenseText { get; set; }
        [XmlElement] public string SubscriptionSerialText { get; set; }
        [XmlElement] public string SubscriptionSerialTooltip { get; set; }
        [XmlElement] public string SubscriptionSecretKeyText { get; set; }
        [XmlElement] public string SubscriptionSecretKeyTooltip { get; set; }
        [XmlElement] public string LocalSubscriptionServerText { get; set; }
        [XmlElement] public string LocalSubscriptionServerTooltip { get; set; }
        [XmlElement] public string SubscriptionText { get; set; }
        [XmlElement] public string SubscriptionDaysText { get; set; }
        [XmlElement] public string SubscriptionServerErrorText { get; set; }

        [XmlElement] public string GetTrialLicenseText { get; set; }
        /// <summary>
        /// Holds a URL as plain text. Nothing in this class checks its format, so whatever the XML
        /// holds is returned as is.
        /// </summary>
        [XmlElement] public string TrialLicenseURL { get; set; }
    }

    /// <summary>
    /// Labels for the options tab, the largest group. Most entries are Text/Tooltip pairs for
    /// single settings. Later entries carry defaults for the instance mode, locking, grouping and
    /// port mode texts.
    /// </summary>
    [Serializable]
    public class OptionsTab
    {
		[XmlElement] public string Name { get; set; }
        [XmlElement] public string ReturnText { get; set; }
        [XmlElement] public string ReturnTooltip { get; set; }
        /// <summary>
        /// The Dynamic and fixed port pairs for RTSP, and later for ONVIF, label two alternatives
        /// for the same port setting.
        /// </summary>
        [XmlElement] public string DynamicRtspPortText { get; set; }
        [XmlElement] public string DynamicRtspPortTooltip { get; set; }
        [XmlElement] public string RtspPortText { get; set; }
        [XmlElement] public string RtspPortTooltip { get; set; }
        [XmlElement] public string FactoryResetText { get; set; }
        [XmlElement] public string FactoryResetTooltip { get; set; }
        [XmlElement] public string ScreenCaptureModeText { get; set; }
        [XmlElement] public string ScreenCaptureModeTooltip { get; set; }
        [XmlElement] public string DisplayClockText { get; set; }
        [XmlElement] public string DisplayClockTooltip { get; set; }
        [XmlElement] public string DisplayCursorText { get; set; }
        [XmlElement] public string DisplayCursorTooltip { get; set; }
        [XmlElement] public string EnableNonDefaultAudioText { get; set; }
        [XmlElement] public string EnableNonDefaultAudioTooltip { get; set; }
        [XmlElement] public string AudioConnectByDevicePathText { get; set; }
        [XmlElement] public string AudioConnectByDevicePathTooltip { get; set; }
        [XmlElement] public string EnableCompatibilityModeText { get; set; }
        [XmlElement] public string EnableCompatibilityModeTooltip { get; set; }
        /// <summary>
        /// Property names become XML element names exactly as written. Any rename here must also be
        /// made in every theme XML, or the label goes missing.
        /// </summary>
        [XmlElement] public string EnableBuggyVmsTricksText { get; set; }
        [XmlElement] public string EnableBuggyVmsTricksTooltip { get; set; }
        [XmlElement] public string AllowMFSoftwareEncoderText { get; set; }
        [XmlElement] public string AllowMFSoftwareEncoderTooltip { get; set; }
        [XmlElement] public string IsHiddenModeText { get; set; }
        [XmlElement] public string IsHiddenModeTooltip { get; set; }
        [XmlElement] public string EnableTVTCompatibilityText { get; set; }
        [XmlElement] public string EnableTVTCompatibilityTooltip { get; set; }
        [XmlElement] public string IsCtrlAltDEnabledText { get; set; }
        [XmlElement] public string IsCtrlAltDEnabledTooltip { get; set; }
        [XmlElement] public string AudioUseWasapiText { get; set; }
        [XmlElement] public string AudioUseWasapiTooltip { get; set; }
        [XmlElement] public string RtspUrlNamingForScreenText { get; set; }
        [XmlElement] public string RtspUrlNamingForScreenTooltip { get; set; }
        [XmlElement] public string RtspUrlNamingForWebcamText { get; set; }
        [XmlElement] public string RtspUrlNamingForWebcamTooltip { get; set; }
        [XmlElement] public string AudioNoiseSuppressionText { get; set; }
        [XmlElement] public string AudioNoiseSuppressionTooltip { get; set; }
        [XmlElement] public string AllowAutoUpdatesCheckText { get; set; }
        [XmlElement] public string AllowAutoUpdatesCheckTooltip { get; set; }
        [XmlElement] public string CheckForUpdatesText { get; set; }
        [XmlElement] public string CheckForUpdatesTooltip { get; set; }
        [XmlElement] public string EnableDebugLogText { get; set; }
        [XmlElement] public string EnableDebugLogTooltip { get; set; }
        [XmlElement] public string LogFilePathTooltip { get; set; }
        [XmlElement] public string RtpAggregationText { get; set; }
        [XmlElement] public string RtpAggregationTooltip { get; set; }

        /// <summary>
        /// The timestamp, token length and media approval pairs have no defaults. Themes written
        /// before these properties existed leave them null.
        /// </summary>
        [XmlElement] public string VideoTimestampStrategyText { get; set; }
        [XmlElement] public string VideoTimestampStrategyTooltip { get; set; }
        [XmlElement] public string LimitOnvifTokenLengthText { get; set; }
        [XmlElement] public string LimitOnvifTokenLengthTooltip { get; set; }
        [XmlElement] public string RequireMediaApprovalText { get; set; }
        [XmlElement] public string RequireMediaApprovalTooltip { get; set; }
            

        [XmlElement] public string DynamicOnvifPortText { get; set; }
        [XmlElement] public string DynamicOnvifPortTooltip { get; set; }
        [XmlElement] public string OnvifPortText { get; set; }
        [XmlElement] public string OnvifPortTooltip { get; set; }
        
        /// <summary>
        /// The instance mode strings split into a label, a status label, a tooltip and two display
        /// names. The two display names label the shared and per-user choices in a selector.
        /// </summary>
        [XmlElement] public string CameraInstanceModeText { get; set; }
        [XmlElement] public string CameraInstanceModeStatusLabelText { get; set; }
        [XmlElement] public string CameraInstanceModeTooltip { get; set; }
        [XmlElement] public string CameraInstanceModeSharedDisplay { get; set; }
        [XmlElement] public string CameraInstanceModePerUserDisplay { get; set; }
        /// <summary>
        /// Default text used when the XML lacks this element. It is a whole paragraph stored in one
        /// property, so any line wrapping is left to the control that shows it.
        /// </summary>
        [XmlElement] public string CameraInstanceModeDescription { get; set; } = "In Shared mode all users share the same instance and credentials. In Managed mode each user has a private instance with its own settings and credentials.";
        /// <summary>
        /// The default status text is "Shared". It keeps that value unless the theme XML provides a
        /// ManagedModeStatusText element.
        /// </summary>
        [XmlElement] public string ManagedModeStatusText { get; set; } = "Shared";
        [XmlElement] public string ManagedModeStatusTooltipText { get; set; } = "Managed mode requires an HTTPS namespace and URL ACL reservation on this machine.";
        [XmlElement] public string FactoryResetManagedModeTooltipText { get; set; } = "Managed mode: your own instance will be reset to defaults. Shared mode: all users will be affected.";
        /// <summary>
        /// LockSettingsText and UnlockSettingsText are short alternatives for the same action
        /// label. The ConfirmLockSettings and ConfirmUnlockSettings messages in AppMessages hold
        /// the matching confirmation texts.
        /// </summary>
        [XmlElement] public string LockSettingsText { get; set; } = "Lock";
        [XmlElement] public string UnlockSettingsText { get; set; } = "Unlock";
        [XmlElement] public string ManagedSectionLockedText { get; set; } = "Settings in this section are locked. Unlock to change.";
        [XmlElement] public string LockUnlockSharedModeTooltipText { get; set; } = "Locking a shared instance affects all users, not just the current user.";
        [XmlElement] public string ManagedSectionDialogHintText { get; set; } = "You can lock and unlock settings sections later via the options pane.";
        /// <summary>
        /// The browser API pair has English defaults like the rest of this block. A theme may leave
        /// out any of these elements without losing the label.
        /// </summary>
        [XmlElement] public string BrowserApiEnabledText { get; set; } = "Enable API for Browser";
        [XmlElement] public string BrowserApiEnabledTooltip { get; set; } = "Allow this instance to be controlled from a browser when Managed mode is enabled.";
        /// <summary>
        /// The group captions from here through BrowserGroupText are single words used as section
        /// headings. They have no tooltip partners.
        /// </summary>
        [XmlElement] public string PortsGroupText { get; set; } = "Ports";
        [XmlElement] public string HotkeyGroupText { get; set; } = "Hotkey";
        [XmlElement] public string RtspUrlFormatGroupText { get; set; } = "RTSP URL Format";
        [XmlElement] public string MediaGroupText { get; set; } = "Media";
        [XmlElement] public string BrowserGroupText { get; set; } = "Browser";
        /// <summary>
        /// Auto and Fixed are the two port mode choices. PortOnvifLabelText and PortRtspLabelText
        /// name the port each choice applies to.
        /// </summary>
        [XmlElement] public string PortModeAutoText { get; set; } = "Auto";
        [XmlElement] public string PortModeFixedText { get; set; } = "Fixed";
        [XmlElement] public string PortOnvifLabelText { get; set; } = "ONVIF";
        [XmlElement] public string PortRtspLabelText { get; set; } = "RTSP";
        /// <summary>
        /// As with HotkeyHintText in CameraSettingsTab, the hotkey appears only as literal text.
        /// The two hints must be edited together if the wording should stay consistent.
        /// </summary>
        [XmlElement] public string HiddenModeHintText { get; set; } = "Press the Ctrl-H hotkey to bring this window to foreground";
        /// <summary>
        /// The escaped newlines split the hint over three lines. XmlSerializer writes them as
        /// newline characters in the element text, and reading the XML back keeps them.
        /// </summary>
        [XmlElement] public string RequireMediaApprovalHintText { get; set; } = "You will be asked to\nendorse each new\nmedia request explicitly";
    }    
}

/*
 * Holds update-prompt strings loaded from same-named XML elements; the first seven have no
 * initializer and stay null when missing.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class AppUpdatingTab
    {
        [XmlElement] public string NewVersionIsReadyText { get; set; }
        [XmlElement] public string NewVersionIsReadyTooltip { get; set; }
        [XmlElement] public string InstallingUpdateText { get; set; }
        [XmlElement] public string InstallingUpdateTooltip { get; set; }
        [XmlElement] public string ConfirmInstallingUpdateText { get; set; }
        [XmlElement] public string ReleaseNotesUrlText { get; set; }
        [XmlElement] public string ConfirmCancelInstallingUpdateText { get; set; }
        /// <summary>
        /// These five carry English defaults. For example, a theme without UpdateNowText still
        /// shows "Update Now", while an empty UpdateNowText element yields an empty caption.
        /// </summary>
        [XmlElement] public string CancelUpdateText { get; set; } = "Cancel Update";
        [XmlElement] public string InstalledVersionText { get; set; } = "Installed Version:";
        [XmlElement] public string NewVersionText { get; set; } = "New Version:";
        [XmlElement] public string UpdateNowText { get; set; } = "Update Now";
        [XmlElement] public string UpdateLaterText { get; set; } = "Update Later";
    }
}

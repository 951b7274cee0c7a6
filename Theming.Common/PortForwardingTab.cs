/*
 * Holds the strings for a tab that configures external access and port forwarding; XmlSerializer
 * reads them from a theme's XML, one child element per public property. The strings cover the
 * choice between UPnP and manual forwarding, router and external IP options, headers for a port
 * grid, the apply and validate buttons, and tooltips for each port status. Beyond these properties
 * there is no logic or state, and a missing element leaves its property null.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class PortForwardingTab
    {
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string EnableExternalAccessText { get; set; }

        [XmlElement]
        public string EnableExternalAccessTooltip { get; set; }

        [XmlElement]
        public string PortForwardingTypeText { get; set; }

        [XmlElement]
        public string PortForwardingTypeTooltip { get; set; }

        [XmlElement]
        public string UpnpPortForwardingTypeText { get; set; }

        [XmlElement]
        public string UpnpPortForwardingTypeTooltip { get; set; }

        [XmlElement]
        public string ManualPortForwardingTypeText { get; set; }

        [XmlElement]
        public string ManualPortForwardingTypeTooltip { get; set; }

        /// <summary>
        /// Besides its Text and Tooltip pair, the manual option has this third string, stored under
        /// its own element.
        /// </summary>
        [XmlElement]
        public string ManualPortForwardingTypeTip { get; set; }

        [XmlElement]
        public string UpnpRouterText { get; set; }

        [XmlElement]
        public string UpnpRouterTooltip { get; set; }

        [XmlElement]
        public string RefreshButtonTooltip { get; set; }

        [XmlElement]
        public string ExternalIpText { get; set; }

        [XmlElement]
        public string ExternalIpTooltip { get; set; }

        [XmlElement]
        public string AutoExternalIpText { get; set; }

        [XmlElement]
        public string AutoExternalIpTooltip { get; set; }

        [XmlElement]
        public string ManualExternalIpText { get; set; }

        [XmlElement]
        public string ManualExternalIpTooltip { get; set; }

        /// <summary>
        /// These five ...ColumnText properties have no tooltip counterparts.
        /// </summary>
        [XmlElement]
        public string PortTypeColumnText { get; set; }

        [XmlElement]
        public string InternalPortColumnText { get; set; }

        [XmlElement]
        public string ExternalPortColumnText { get; set; }

        /// <summary>
        /// The capitals in UPnP differ from the Upnp spelling of other properties. XML element
        /// names are case-sensitive, so the theme file must use this exact casing.
        /// </summary>
        [XmlElement]
        public string UPnPCheckColumnText { get; set; }

        [XmlElement]
        public string PortOpenCheckColumnText { get; set; }

        [XmlElement]
        public string ApplySettingsButtonText { get; set; }

        [XmlElement]
        public string ApplySettingsButtonTooltip { get; set; }

        [XmlElement]
        public string ValidateSettingsButtonText { get; set; }

        [XmlElement]
        public string ValidateSettingsButtonTooltip { get; set; }

        /// <summary>
        /// Five tooltips cover port status: unknown, open and closed, plus separate open and closed
        /// ones for the UPnP check.
        /// </summary>
        [XmlElement]
        public string PortStatusUnknownTooltip { get; set; }

        [XmlElement]
        public string PortStatusOpenTooltip { get; set; }

        [XmlElement]
        public string PortStatusClosedTooltip { get; set; }

        [XmlElement]
        public string PortUpnpStatusOpenTooltip { get; set; }

        [XmlElement]
        public string PortUpnpStatusClosedTooltip { get; set; }

        [XmlElement]
        public string UpnpRouterNotFoundText { get; set; }
    }
}

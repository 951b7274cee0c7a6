/*
 * Data contracts for a port reservation record: a schema version and a list of entries. Each entry
 * holds owner strings, the two modes, one RTSP binding, ONVIF slots and an update time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Camera.Common
{
	/// <summary>
	/// The explicit Name and empty Namespace fix the serialized element names, and the Order values
	/// fix member order, so renaming or reordering members here changes the serialized format.
	/// </summary>
	[DataContract(Name = "PortReservations", Namespace = "")]
	internal sealed class PortReservations
	{
		[DataMember(Order = 1)]
		public int SchemaVersion { get; set; }

		[DataMember(Order = 2)]
		public List<PortReservationEntry> Entries { get; set; }
	}

	[DataContract(Name = "PortReservationEntry", Namespace = "")]
	internal sealed class PortReservationEntry
	{
		[DataMember(Order = 1)]
		public string OwnerKind { get; set; }

		[DataMember(Order = 2)]
		public string OwnerId { get; set; }

		[DataMember(Order = 3)]
		public CameraInstanceMode CameraInstanceMode { get; set; }

		[DataMember(Order = 4)]
		public CameraLaunchMode LaunchMode { get; set; }

		[DataMember(Order = 5)]
		public PortBinding Rtsp { get; set; }

		[DataMember(Order = 6)]
		public List<OnvifPortSlot> OnvifSlots { get; set; }

		[DataMember(Order = 7)]
		public DateTime LastUpdatedUtc { get; set; }
	}

	[DataContract(Name = "PortBinding", Namespace = "")]
	internal sealed class PortBinding
	{
		[DataMember(Order = 1)]
		public int Port { get; set; }

		[DataMember(Order = 2)]
		public bool IsDynamic { get; set; }

		[DataMember(Order = 3)]
		public bool SeededFromLegacy { get; set; }

		[DataMember(Order = 4)]
		public DateTime? ConfirmedUtc { get; set; }
	}

	[DataContract(Name = "OnvifPortSlot", Namespace = "")]
	internal sealed class OnvifPortSlot
	{
		/// <summary>
		/// Each slot pairs a SlotKey and an Ordinal with its own PortBinding. No member is marked
		/// required, so a missing Binding or Rtsp deserializes as null.
		/// </summary>
		[DataMember(Order = 1)]
		public string SlotKey { get; set; }

		[DataMember(Order = 2)]
		public int Ordinal { get; set; }

		[DataMember(Order = 3)]
		public PortBinding Binding { get; set; }
	}
}

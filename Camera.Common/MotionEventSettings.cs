/*
 * Holds serializable motion-event switches and a keyboard key choice; each property setter updates
 * its private field and then raises PropertyChanged through OnPropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Camera.Common.Annotations;

namespace Camera.Common
{
	[DataContract]
	public class MotionEventSettings : INotifyPropertyChanged
	{
		private bool isEnabled;
		private bool isKeyboardEvent;
		private bool isMouseClickEvent;
		private bool isMouseMovementEvent;
		private bool anyKeyboardKey;
		private string specificKeyboardKey;
		private bool isApiCallEvent;

		[DataMember]
		public bool IsEnabled
		{
			get { return this.isEnabled; }
			set
			{
				// Returning early on an equal value means a repeated assignment raises no change
				// notification.
				if (value == this.isEnabled)
					return;
				this.isEnabled = value;
				this.OnPropertyChanged();
			}
		}

		[DataMember]
		public bool IsKeyboardEvent
		{
			get { return this.isKeyboardEvent; }
			set
			{
				if (value == this.isKeyboardEvent)
					return;
				this.isKeyboardEvent = value;
				this.OnPropertyChanged();
			}
		}

		[DataMember]
		public bool AnyKeyboardKey
		{
			get { return this.anyKeyboardKey; }
			set
			{
				// Unlike the boolean flags guarded by an equality check, this setter notifies on
				// every assignment, even when the value is unchanged.
				this.anyKeyboardKey = value;
				this.OnPropertyChanged();
			}
		}

		[DataMember]
		public string SpecificKeyboardKey
		{
			get { return this.specificKeyboardKey; }
			set
			{
				// Also notifies on every assignment; a null or empty key is stored as given.
				this.specificKeyboardKey = value;
				this.OnPropertyChanged();
			}
		}

		[DataMember]
		public bool IsMouseMovementEvent
		{
			get { return isMouseMovementEvent; }
			set
			{
				if (value == this.isMouseMovementEvent)
					return;
				this.isMouseMovementEvent = value;
				this.OnPropertyChanged();
			}
		}

		[DataMember]
		public bool IsMouseClickEvent
		{
			get { return isMouseClickEvent; }
			set
			{
				if (value == this.isMouseClickEvent)
					return;
				this.isMouseClickEvent = value;
				this.OnPropertyChanged();
			}
		}

		[DataMember]
		public bool IsApiCallEvent
		{
			get { return this.isApiCallEvent; }
			set
			{
				if (value == this.isApiCallEvent)
					return;
				this.isApiCallEvent = value;
				this.OnPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills propertyName with the calling property's name, and the
		/// null-conditional invoke does nothing when no handler is attached.
		/// </summary>
		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

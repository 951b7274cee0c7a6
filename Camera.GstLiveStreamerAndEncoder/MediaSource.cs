/*
 * Holds one media source's settings as a data-contract model that reports its own changes. Each
 * setter stores the value and then raises PropertyChanged with the property's name. There is no
 * equality check, so assigning the same value notifies again. AudioSource, VideoSource and
 * Rotation also raise their own change event right after PropertyChanged. HasAudio and HasVideo
 * are computed from the current sources on each read and never notify. Subscribing to or removing
 * a PropertyChanged handler swaps a private delegate field atomically, so concurrent calls don't
 * drop each other's handlers.
 */
using Camera.Common;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Camera.GstLiveStreamerAndEncoder
{
  [DataContract]
  [KnownType(typeof(MediaSource))]
  public class MediaSource : IMediaSource, INotifyPropertyChanged
  {
    private AudioSource audioSource;
    private bool isEnabled;
    private bool isApproved;
    private string name;
    private VideoRotation rotation;
    private IStreamingConfiguration streamingConfiguration;
    private VideoOverlaySettings videoOverlaySettings;
    private VideoSource videoSource;
    private MotionEventSettings motionEvent;

    public event EventHandler RotationChanged;

    public event EventHandler VideoSourceChanged;

    public event EventHandler AudioSourceChanged;

    /// <summary>
    /// Backing delegate for PropertyChanged; only the add/remove accessors replace it, and
    /// OnPropertyChanged reads it once per raise.
    /// </summary>
    private PropertyChangedEventHandler propertyChanged;

    /// <summary>
    /// Goes through the setters, so notifications fire before anyone can subscribe; IsEnabled
    /// starts true while IsApproved keeps its false default.
    /// </summary>
    public MediaSource(string mediaSourceName)
    {
      this.Name = mediaSourceName;
      this.IsEnabled = true;
    }

    [DataMember]
    public AudioSource AudioSource
    {
      get
      {
        return this.audioSource;
      }
      set
      {
        // Listeners of both events see the new value, because the field is written before either
        // event is raised.
        this.audioSource = value;
        this.OnPropertyChanged("AudioSource");
        this.OnAudioSourceChanged();
      }
    }

    public bool HasAudio
    {
      // True for any non-null audio source object; nothing about the object itself is checked.
      get
      {
        return this.AudioSource != null;
      }
    }

    public bool HasVideo
    {
      // A null video source, or one whose device type is NoVideo, reports no video.
      get
      {
        if (this.VideoSource != null)
          return this.VideoSource.DeviceType != VideoDeviceType.NoVideo;
        return false;
      }
    }

    [DataMember]
    public bool IsEnabled
    {
      get
      {
        return this.isEnabled;
      }
      set
      {
        this.isEnabled = value;
        this.OnPropertyChanged("IsEnabled");
      }
    }

    [DataMember]
    public bool IsApproved
    {
      get
      {
        return this.isApproved;
      }
      set
      {
        this.isApproved = value;
        this.OnPropertyChanged("IsApproved");
      }
    }

    [DataMember]
    public VideoRotation Rotation
    {
      get
      {
        return this.rotation;
      }
      set
      {
        this.rotation = value;
        this.OnPropertyChanged("Rotation");
        this.OnRotationChanged();
      }
    }

    [DataMember]
    public IStreamingConfiguration StreamingConfiguration
    {
      get
      {
        return this.streamingConfiguration;
      }
      set
      {
        this.streamingConfiguration = value;
        this.OnPropertyChanged("StreamingConfiguration");
      }
    }

    [DataMember]
    public VideoOverlaySettings VideoOverlay
    {
      get
      {
        return this.videoOverlaySettings;
      }
      set
      {
        this.videoOverlaySettings = value;
        this.OnPropertyChanged("VideoOverlay");
      }
    }

    [DataMember]
    public MotionEventSettings MotionEvent
    {
      get
      {
        return this.motionEvent;
      }
      set
      {
        this.motionEvent = value;
        this.OnPropertyChanged("MotionEvent");
      }
    }

    [DataMember]
    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
        this.OnPropertyChanged("Name");
      }
    }

    [DataMember]
    public VideoSource VideoSource
    {
      get
      {
        return this.videoSource;
      }
      set
      {
        this.videoSource = value;
        this.OnPropertyChanged("VideoSource");
        this.OnVideoSourceChanged();
      }
    }

    /// <summary>
    /// These auto-properties carry no DataMember attribute, so data-contract serialization skips
    /// them, and they raise no change notifications.
    /// </summary>
    public string ProtocolIdentityName { get; set; }

    public bool IsTransientRdpAlias { get; set; }

    public bool RuntimeLaunchAllowed { get; set; }

    public int? RemoteDisplayOrdinal { get; set; }

    public event PropertyChangedEventHandler PropertyChanged
    {
      // Optimistic loop: combine the handler onto the value last seen and swap it in only if the
      // field still holds that value. If another thread changed it, CompareExchange returns the
      // newer delegate and the loop retries on top of it.
      add
      {
        PropertyChangedEventHandler currentHandler = this.propertyChanged;
        PropertyChangedEventHandler expectedHandler;
        do
        {
          expectedHandler = currentHandler;
          currentHandler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.propertyChanged, expectedHandler + value, expectedHandler);
        }
        while (currentHandler != expectedHandler);
      }
      // Same retry loop as add but subtracting; removing a handler that isn't attached leaves the
      // delegate as it was and still ends the loop.
      remove
      {
        PropertyChangedEventHandler currentHandler = this.propertyChanged;
        PropertyChangedEventHandler expectedHandler;
        do
        {
          expectedHandler = currentHandler;
          currentHandler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.propertyChanged, expectedHandler - value, expectedHandler);
        }
        while (currentHandler != expectedHandler);
      }
    }


    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      // Reading the field into a local first means a handler removed on another thread between the
      // null check and the call cannot cause a null dereference.
      var handler = this.propertyChanged;
      if (handler != null)
        handler(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Virtual so a derived class can extend or suppress the dedicated events; each is raised with
    /// EventArgs.Empty and a null check.
    /// </summary>
    protected virtual void OnRotationChanged()
    {
      this.RotationChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnVideoSourceChanged()
    {
      this.VideoSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnAudioSourceChanged()
    {
      this.AudioSourceChanged?.Invoke(this, EventArgs.Empty);
    }
  }
}

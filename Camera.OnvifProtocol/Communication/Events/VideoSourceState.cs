namespace Camera.OnvifProtocol.Communication.Events
{
    /// <summary>
    /// Event state of one video source (topic root VideoSource).
    /// </summary>
    internal class VideoSourceState : BaseState
    {
        private bool motionAlarm;

        public VideoSourceState(string token) : base(token)
        {
        }

        /// <summary>
        /// tns1:VideoSource/MotionAlarm; a change raises PropertyChanged only when the value differs.
        /// </summary>
        [SourceName("Source")]
        [DataName("State")]
        public bool MotionAlarm
        {
            get { return motionAlarm; }
            set
            {
                if (motionAlarm == value)
                    return;
                motionAlarm = value;
                OnPropertyChanged(nameof(MotionAlarm));
            }
        }
    }
}

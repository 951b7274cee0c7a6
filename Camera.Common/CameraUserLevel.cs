namespace Camera.Common
{
    /// <summary>
    /// ONVIF user levels.
    /// </summary>
    public enum CameraUserLevel
    {
        Administrator = 0,
        Operator,
        User,
        Anonymous,
        Extended,
    }
}

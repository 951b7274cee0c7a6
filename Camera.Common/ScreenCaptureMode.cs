/*
 * Choice of screen capture backend: GDI (0) or DirectX9 (1).
 */
namespace Camera.Common
{
    public enum ScreenCaptureMode
    {
        GDI = 0,
        DirectX9,
    }
}

/*
 * Webcam connection path: Kernel (0) or DirectShow (1).
 */
namespace Camera.Common
{
	public enum WebcamConnectionMode
	{
		Kernel = 0,
		DirectShow,
	}
}

/*
 * Orientation of a video source: Landscape (0) or Portrait (1).
 */
namespace Camera.Common
{
	#region VideoSourceOrientation
	public enum VideoSourceOrientation
	{
		Landscape = 0,
		Portrait
	}
	#endregion
}

namespace Camera.Common
{
	public enum VideoRotation
	{
		/// <summary>
		/// Auto is the default because it is 0. Any other value overrides the orientation from the
		/// pin.
		/// </summary>
		Auto = 0,         // Ignores override and uses the value from the video pin
		None,             // No rotation
		R90,              // 90 deg (rotates to the right)
		L90,              // 90 deg (rotates to the left)
		FlipH,            // Left to right mirror
		FlipV,            // Up to down mirror
		RL180,            // 180 deg "rotation" is the same as "left to right" + "up to down" mirror
	}
}

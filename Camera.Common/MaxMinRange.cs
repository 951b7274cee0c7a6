namespace Camera.Common
{
	/// <summary>
	/// Stores values as given. Constructor order is min, then max.
	/// </summary>
	public struct MaxMinRange
	{
		public MaxMinRange(int min, int max)
			: this()
		{
			Max = max;
			Min = min;
		}

		public int Max { get; private set; }

		public int Min { get; private set; }
	}
}

/*
 * Clamps a top edge into a work area; the upper-bound check runs last, so windows taller than the
 * area align to workTop.
 */
using System.Windows;

namespace Camera.UI.View
{
	internal static class WindowPlacementRules
	{
		internal static double ClampTop(double top, double height, double workTop, double workBottom)
		{
			double maxTop = workBottom - height;
			if (top > maxTop)
			{
				top = maxTop;
			}

			if (top < workTop)
			{
				top = workTop;
			}

			return top;
		}
	}
}

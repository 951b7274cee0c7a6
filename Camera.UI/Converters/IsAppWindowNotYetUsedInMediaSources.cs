/*
 * Multi-binding converter that decides whether an application window may still be chosen as a
 * media source: it is allowed when it is the window already selected, or when no app-window video
 * source in the list points at the same window handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Camera.Common;

namespace Camera.UI.Converters
{
    public class IsAppWindowNotYetUsedInMediaSources : IMultiValueConverter
    {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null)
        {
            return DependencyProperty.UnsetValue;
        }

        // The converter depends on the exact binding order: the candidate AppWindowInfo, the list
        // of input sources, then the current handle.
        if (values.Length != 3)
        {
            return DependencyProperty.UnsetValue;
        }

        var appWindow = values[0] as AppWindowInfo;
        var sources = values[1] as IList<InputSourceBase>;
        // The current handle may be missing or not an IntPtr, in which case it is null and only
        // the list check below applies.
        var currentHandle = values[2] as IntPtr?;

        if (appWindow == null || sources == null)
        {
            return DependencyProperty.UnsetValue;
        }

        // Keeps the window that is already in use by this item selectable rather than marking it
        // as taken.
        if (currentHandle.HasValue && currentHandle.Value == appWindow.HWnd)
        {
            return true;
        }

        // Sources other than AppWindowVideoSource, and those without AppWindowInfo, are skipped,
        // and an empty list gives true.
        return sources.Select(item => item as AppWindowVideoSource).Select(item => item == null ? null : item.AppWindowInfo).Where(item => item != null).All(delegate(AppWindowInfo item) { return item.HWnd != appWindow.HWnd; });

    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
    }
}

// Stand-in for the ModernUI.WPF control library: its busy indicator, a plain WPF Control without
// the library's animation.
using System.Windows.Controls;

namespace FirstFloor.ModernUI.Windows.Controls
{
    /// <summary>
    /// Busy indicator.
    /// </summary>
    public class ModernProgressRing : Control
    {
    }
}

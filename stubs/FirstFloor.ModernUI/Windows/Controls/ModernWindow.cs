// Stand-in for the ModernUI.WPF control library: its main window class, a plain WPF Window
// without the library's chrome.
using System.Windows;

namespace FirstFloor.ModernUI.Windows.Controls
{
    /// <summary>
    /// The program's main window base.
    /// </summary>
    public class ModernWindow : Window
    {
    }
}

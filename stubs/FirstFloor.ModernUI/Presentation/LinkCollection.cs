// Stand-in for the ModernUI.WPF control library: the observable list of links a ModernTab shows.
using System.Collections.ObjectModel;

namespace FirstFloor.ModernUI.Presentation
{
    /// <summary>
    /// An observable collection of links.
    /// </summary>
    public class LinkCollection : ObservableCollection<Link>
    {
    }
}

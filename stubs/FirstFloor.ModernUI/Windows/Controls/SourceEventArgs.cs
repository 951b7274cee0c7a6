// Stand-in for the ModernUI.WPF control library: the event data of a source change (ModernTab's
// SelectedSourceChanged).
using System;

namespace FirstFloor.ModernUI.Windows.Controls
{
    /// <summary>
    /// Carries the new source.
    /// </summary>
    public class SourceEventArgs : EventArgs
    {
        public SourceEventArgs(Uri source)
        {
            Source = source;
        }

        public Uri Source { get; private set; }
    }
}

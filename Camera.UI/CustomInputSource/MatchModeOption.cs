/*
 * Wraps a WindowTitleMatchMode for display together with a changeable name, hint and enabled flag.
 * Update changes only the values that differ and raises PropertyChanged for each one it changes.
 * ToString shows the name and falls back to the enum value's name while no name is set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Camera.Common;

namespace Camera.UI.CustomInputSource
{
    internal sealed class MatchModeOption : INotifyPropertyChanged
    {
        public bool IsEnabled { get; private set; } = true;

        public MatchModeOption(WindowTitleMatchMode mode)
        {
            Mode = mode;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public WindowTitleMatchMode Mode { get; }

        public string? Name { get; private set; }

        public string? Hint { get; private set; }

        internal void Update(string? name, string? hint, bool isEnabled)
        {
            // Comparing before assigning means that calling Update with the same text raises no
            // events.
            if (Name != name)
            {
                Name = name;
                OnPropertyChanged(nameof(Name));
            }

            if (Hint != hint)
            {
                Hint = hint;
                OnPropertyChanged(nameof(Hint));
            }

            if (isEnabled != IsEnabled)
            {
                IsEnabled = isEnabled;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Used by controls that show the item as text when no template is set.
        /// </summary>
        public override string ToString() => Name ?? Mode.ToString();

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Shows a boolean as a two-entry drop-down: entry 0 holds DisableText, entry 1 holds EnableText,
 * and the selected entry mirrors IsChecked. OnInitialized builds the entries and the starting
 * selection, then subscribes the selection handler, which writes user choices back to IsChecked.
 * Changes to IsChecked move the selection through the property callback. Text changes rewrite
 * entries in place with the handler detached, so the swap cannot change IsChecked. The CLR setters
 * raise PropertyChanged with the caller's property name.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using Camera.UI.Annotations;

namespace Camera.UI.View.Support
{
    internal class CheckComboBox : ComboBox, INotifyPropertyChanged
    {
        #region Dependency Properties

        // Using a DependencyProperty as the backing store for IsChecked.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsCheckedProperty =
                DependencyProperty.RegisterAttached("IsChecked", typeof(bool), typeof(CheckComboBox), new UIPropertyMetadata(false, IsCheckedPropertyChanged));

        // Using a DependencyProperty as the backing store for EnableText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty EnableTextProperty =
                DependencyProperty.RegisterAttached("EnableText", typeof(string), typeof(CheckComboBox), new UIPropertyMetadata("Enable?", EnableTextPropertyChanged));

        // Using a DependencyProperty as the backing store for DisableText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DisableTextProperty =
                DependencyProperty.RegisterAttached("DisableText", typeof(string), typeof(CheckComboBox), new UIPropertyMetadata("Disable?", DisableTextPropertyChanged));

        #endregion

        #region Properties

        public string EnableText
        {
            get { return (string)GetValue(EnableTextProperty); }
            // Writes from bindings or styles go straight to the dependency property and skip this
            // setter, so only the property callback sees them and no PropertyChanged is raised.
            set
            {
                SetValue(EnableTextProperty, value);
                OnPropertyChanged();
            }
        }

        public string DisableText
        {
            get { return (string)GetValue(DisableTextProperty); }
            set
            {
                SetValue(DisableTextProperty, value);
                OnPropertyChanged();
            }
        }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set
            {
                // Setting true stores the value, the callback moves the selection to 1, and
                // SelectionChanged calls back into this setter with true again; this test stops
                // that second pass from raising PropertyChanged twice.
                if ((bool)GetValue(IsCheckedProperty) != value)
                {
                    SetValue(IsCheckedProperty, value);
                    OnPropertyChanged();
                }
            }
        }

        #endregion

        #region Public event 

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Override methods

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Clearing first leaves exactly two entries, so 0 and 1 are the only valid selections.
            Items.Clear();
            Items.Add(DisableText);
            Items.Add(EnableText);
            // The selection is set from IsChecked here, since any earlier value had no entries to
            // select.
            SelectedIndex = IsChecked ? 1 : 0;
            // Subscribing only after the initial selection keeps that assignment from being
            // written back to IsChecked.
            SelectionChanged += CheckComboBoxSelectionChanged;
        }

        #endregion

        #region Private methods
        private static void CheckComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var instance = sender as CheckComboBox;
            if (instance == null)
                return;

            // Any index other than 1, including -1 for no selection, counts as unchecked.
            instance.IsChecked = instance.SelectedIndex == 1;
        }

        private static void DisableTextPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs arg)
        {
            var comboBox = dependencyObject as ComboBox;
            if (comboBox == null)
                return;
            if (!(arg.NewValue is string))
                return;

            var newValue = (string)arg.NewValue;
            // The index is saved so the same choice can be selected again once the entry text has
            // been replaced.
            var index = comboBox.SelectedIndex;
            if (comboBox.Items.Count < 1)
                return;
            // Detaching the handler keeps selection changes during the swap from being written to
            // IsChecked.
            comboBox.SelectionChanged -= CheckComboBoxSelectionChanged;
            // Slot 0 is always the "off" choice; before OnInitialized has filled Items the text
            // is picked up there instead.
            comboBox.Items[0] = newValue;
            comboBox.SelectedIndex = index;
            comboBox.SelectionChanged += CheckComboBoxSelectionChanged;
        }


        private static void EnableTextPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs arg)
        {
            var comboBox = dependencyObject as ComboBox;
            if (comboBox == null)
                return;
            if (!(arg.NewValue is string))
                return;

            var newValue = (string)arg.NewValue;
            var index = comboBox.SelectedIndex;
            // Both entries must exist; until OnInitialized adds them, the new text is read from
            // EnableText there instead.
            if (comboBox.Items.Count < 2)
                return;
            comboBox.SelectionChanged -= CheckComboBoxSelectionChanged;
            comboBox.Items[1] = newValue;
            comboBox.SelectedIndex = index;
            comboBox.SelectionChanged += CheckComboBoxSelectionChanged;
        }
        /// <summary>
        /// Pushes an IsChecked change, from the setter or from a binding, onto the selection: true
        /// selects entry 1 and false selects entry 0.
        /// </summary>
        private static void IsCheckedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs arg)
        {
            var comboBox = dependencyObject as ComboBox;
            if (comboBox == null)
                return;
            if (!(arg.NewValue is bool))
                return;

            var newValue = (bool)arg.NewValue;
            comboBox.SelectedIndex = newValue ? 1 : 0;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips raising the event when nothing has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}

/*
 * Keeps one Text dependency property in sync with two template editors, a masked PasswordBox and a
 * plain TextBox, and uses a ToggleButton to flip IsRevealed. Edits in either editor are written to
 * Text, and changes to Text are pushed into both editors. The shared updating flag stops this
 * two-way copying from looping back. Nothing syncs until OnApplyTemplate has found the parts,
 * because the sync methods skip any part field that is still null. Focus moves to the editor that
 * IsRevealed selects after the template is applied, after each reveal toggle, and when the control
 * itself gets keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Camera.UI.View.Support
{
    /// <summary>Password box with a peek control: masked <see cref="PasswordBox"/> or plain-text <see cref="TextBox"/>.</summary>
    [TemplatePart(Name = PartPasswordBox, Type = typeof(PasswordBox))]
    [TemplatePart(Name = PartTextBox, Type = typeof(TextBox))]
    [TemplatePart(Name = PartToggle, Type = typeof(System.Windows.Controls.Primitives.ToggleButton))]
    public class RevealPasswordBox : Control
    {
        /// <summary>
        /// If a template lacks one of these parts, or gives it another type, that field stays null
        /// and its syncing is silently skipped.
        /// </summary>
        private const string PartPasswordBox = "PART_PasswordBox";
        private const string PartTextBox = "PART_TextBox";
        private const string PartToggle = "PART_Toggle";

        /// <summary>
        /// Two-way by default, so a binding on Text writes the user's edits back to its source
        /// without declaring a mode.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(RevealPasswordBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public static readonly DependencyProperty IsRevealedProperty = DependencyProperty.Register(
            nameof(IsRevealed),
            typeof(bool),
            typeof(RevealPasswordBox),
            new PropertyMetadata(false, OnIsRevealedChanged));

        private PasswordBox passwordBox;
        private TextBox textBox;
        private System.Windows.Controls.Primitives.ToggleButton toggleButton;
        /// <summary>
        /// Re-entrancy guard shared by both editor handlers and PushTextToParts, since setting Text
        /// inside a handler raises OnTextChanged.
        /// </summary>
        private bool updating;

        static RevealPasswordBox()
        {
            // Points default style lookup at this type so its theme style, which supplies the
            // parts, is applied.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(RevealPasswordBox),
                new FrameworkPropertyMetadata(typeof(RevealPasswordBox)));
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public bool IsRevealed
        {
            get => (bool)GetValue(IsRevealedProperty);
            set => SetValue(IsRevealedProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Unhook the previous template's parts so that re-applying a template leaves no stale
            // editor writing into Text.
            if (passwordBox != null)
            {
                passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;
            }

            if (textBox != null)
            {
                textBox.TextChanged -= TextBox_TextChanged;
            }

            if (toggleButton != null)
            {
                toggleButton.Checked -= ToggleButton_Checked;
                toggleButton.Unchecked -= ToggleButton_Unchecked;
            }

            passwordBox = GetTemplateChild(PartPasswordBox) as PasswordBox;
            textBox = GetTemplateChild(PartTextBox) as TextBox;
            toggleButton = GetTemplateChild(PartToggle) as System.Windows.Controls.Primitives.ToggleButton;

            if (passwordBox != null)
            {
                // The editors are seeded from Text before their handlers are attached, so this
                // initial assignment cannot write back into Text.
                passwordBox.Password = Text ?? string.Empty;
                passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
            }

            if (textBox != null)
            {
                textBox.Text = Text ?? string.Empty;
                textBox.TextChanged += TextBox_TextChanged;
            }

            if (toggleButton != null)
            {
                // IsChecked is set before Checked is subscribed, so applying the initial state
                // does not run the toggle handlers.
                toggleButton.IsChecked = IsRevealed;
                toggleButton.Checked += ToggleButton_Checked;
                toggleButton.Unchecked += ToggleButton_Unchecked;
            }

            FocusVisibleEditor();
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Reacts only when the control itself receives focus, not one of its editors, and
            // passes that focus on to the active editor.
            if (ReferenceEquals(e.NewFocus, this))
            {
                FocusVisibleEditor();
            }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RevealPasswordBox)d).PushTextToParts();
        }

        private static void OnIsRevealedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RevealPasswordBox)d).SyncPartsOnRevealToggle();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (updating)
            {
                return;
            }

            // For example, typing "a" in the password box sets Text to "a". OnTextChanged then
            // calls PushTextToParts, which returns at once because the flag is set, so the TextBox
            // copy is left unchanged for now.
            updating = true;
            try
            {
                var password = passwordBox.Password ?? string.Empty;
                // Assigning only on a real difference avoids raising needless change notifications
                // on Text.
                if (Text != password)
                {
                    Text = password;
                }
            }
            finally
            {
                updating = false;
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (updating)
            {
                return;
            }

            updating = true;
            try
            {
                var text = textBox.Text ?? string.Empty;
                if (Text != text)
                {
                    Text = text;
                }
            }
            finally
            {
                updating = false;
            }
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            IsRevealed = true;
            // If IsRevealed already had this value, no change callback fires, so focus is moved
            // here explicitly.
            FocusVisibleEditor();
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            IsRevealed = false;
            FocusVisibleEditor();
        }

        private void PushTextToParts()
        {
            if (updating)
            {
                return;
            }

            updating = true;
            try
            {
                // Text may be null through a binding, so both sides compare against an empty
                // string instead.
                if (passwordBox != null && passwordBox.Password != (Text ?? string.Empty))
                {
                    passwordBox.Password = Text ?? string.Empty;
                }

                if (textBox != null && textBox.Text != (Text ?? string.Empty))
                {
                    textBox.Text = Text ?? string.Empty;
                }
            }
            finally
            {
                updating = false;
            }
        }

        private void SyncPartsOnRevealToggle()
        {
            // IsChecked is a nullable bool, so an indeterminate toggle also counts as different
            // and is reset to IsRevealed.
            if (toggleButton != null && toggleButton.IsChecked != IsRevealed)
            {
                toggleButton.IsChecked = IsRevealed;
            }

            // Brings the editor that missed earlier typing up to date, because the editor handlers
            // block this push while they update Text.
            PushTextToParts();
            FocusVisibleEditor();
        }

        private void FocusVisibleEditor()
        {
            if (IsRevealed)
            {
                if (textBox != null)
                {
                    textBox.Focus();
                    var text = textBox.Text;
                    // Places the caret at the end: for the text "abc", CaretIndex becomes 3.
                    textBox.CaretIndex = text == null ? 0 : text.Length;
                }
            }
            else if (passwordBox != null)
            {
                passwordBox.Focus();
            }
        }
    }
}

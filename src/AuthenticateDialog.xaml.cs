/*
 * Modal dialog that asks for a password and a role, PowerUser or Administrator, with PowerUser
 * preselected. Password and UserType are filled only in OK_Click, which also sets DialogResult to
 * true. Cancel, the close button and Escape just close the window, so ShowDialog returns false and
 * both properties stay null. Callers should therefore read them only after a true result. Enter
 * acts like Tab inside the form.
 */
using System.Windows;
using System.Windows.Input;

namespace pvkioskcore
{
    /// <summary>
    /// Interaction logic for AuthenticateDialog.xaml
    /// </summary>
    public partial class AuthenticateDialog : Window
    {
        public string Password { get; set; } = null;

        public string UserType { get; set; } = null;

        public AuthenticateDialog(Window owner)
        {
            this.InitializeComponent();
            this.Owner = owner;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Preset "PowerUser" button.
            Password = null;
            UserType = null;
            powerUser.IsChecked = true;
            administrator.IsChecked = false;

            // Use Enter (shift-Enter) to move focus to next (previous) UI element.
            this.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Only Shift alone counts as Shift-Enter, because the modifiers are compared
                    // for equality; Ctrl+Shift+Enter moves forward.
                    FocusNavigationDirection direction = (Keyboard.Modifiers == ModifierKeys.Shift) ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next;
                    TraversalRequest request = new(direction);
                    // If nothing in this focus scope has focus, the key press is ignored.
                    if (FocusManager.GetFocusedElement(this) is FrameworkElement element)
                        element.MoveFocus(request);
                }
            };

            // Disable Enter key for OK & Cancel buttons.
            OK.KeyDown += (sender, e) =>
            {
                // Marking Enter as handled stops it bubbling up to the window-level Enter handler,
                // so focus stays on the button.
                if (e.Key == Key.Enter)
                    e.Handled = true;
            };
            Cancel.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Enter)
                    e.Handled = true;
            };
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // If both options report checked, Administrator wins because it is tested last. If
            // neither is checked, UserType stays null.
            if (powerUser.IsChecked == true)
                UserType = "PowerUser";
            if (administrator.IsChecked == true)
                UserType = "Administrator";
            Password = passwordBox.Password;
            this.DialogResult = true;
            this.Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CloseButton_MouseEnter(object sender, MouseEventArgs e)
        {
            closeButton.Content = this.FindResource("closeBlackIcon");
        }

        private void CloseButton_MouseLeave(object sender, MouseEventArgs e)
        {
            closeButton.Content = this.FindResource("closeIcon");
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Closes without setting DialogResult, so it counts as a cancel.
            if (e.Key.Equals(Key.Escape))
            {
                this.Close();
            }
        }
    }
}

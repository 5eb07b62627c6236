using System.Windows;
using System.Windows.Input;

namespace pvkioskcore
{
    /// <summary>
    /// Interaction logic for ConfirmationDialog.xaml
    /// </summary>
    public partial class ConfirmationDialog : Window
    {
        //*********************************************************************
        /// <summary>
        /// Creates the dialog showing the given message.
        /// </summary>
        /// <param name="owner">The owning window</param>
        /// <param name="message">The message to show</param>
        //*********************************************************************
        public ConfirmationDialog(Window owner, string message)
        {
            // Must come first, because textBlock only exists after InitializeComponent.
            this.InitializeComponent();
            // Setting Owner throws InvalidOperationException if owner has not been shown yet.
            // ErrorDialog catches that case.
            this.Owner = owner;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Long text wraps within the 400 maximum width set in the XAML.
            textBlock.Text = message;
        }

        #region event handler

        //*********************************************************************
        /// <summary>
        /// Handled when the Close button got clicked.
        /// </summary>
        //*********************************************************************
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        //*********************************************************************
        /// <summary>
        /// Handled when the mouse entered the Close button.
        /// </summary>
        //*********************************************************************
        private void CloseButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // FindResource searches this window, then the application resources. It throws
            // ResourceReferenceKeyNotFoundException if the key is not defined.
            closeButton.Content = this.FindResource("closeBlackIcon");
        }

        //*********************************************************************
        /// <summary>
        /// Handled when the mouse left the Close button.
        /// </summary>
        //*********************************************************************
        private void CloseButton_MouseLeave(object sender, MouseEventArgs e)
        {
            closeButton.Content = this.FindResource("closeIcon");
        }

        //*********************************************************************
        /// <summary>
        /// Handled when Yes button got clicked.
        /// </summary>
        //*********************************************************************
        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // Only Yes gives true. No, X and Escape leave DialogResult unset, so ShowDialog
            // returns false and callers treat them all as No.
            this.DialogResult = true;
            this.Close();
        }

        //*********************************************************************
        /// <summary>
        /// Handled when No button got clicked.
        /// </summary>
        //*********************************************************************
        private void No_Click(object sender, RoutedEventArgs e)
        {
            // Same as X and Escape: the result stays unset.
            this.Close();
        }

        //*********************************************************************
        /// <summary>
        /// Handled when user key in.
        /// </summary>
        //*********************************************************************
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            //if the user hits the ESCAPE close the window
            if (e.Key.Equals(Key.Escape))
            {
                // Escape counts as No.
                this.Close();
            }
        }

        #endregion event handler
    }
}

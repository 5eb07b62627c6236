using System;
using System.Windows;
using System.Windows.Input;


namespace pvkioskcore
{
    /// <summary>
    /// Interaction logic for ErrorDialog.xaml
    /// </summary>
    public partial class ErrorDialog : Window
    {
        //*********************************************************************
        /// <summary>
        /// Creates the dialog showing the given error message.
        /// </summary>
        /// <param name="owner">The owning window</param>
        /// <param name="message">The error message to show</param>
        //*********************************************************************
        public ErrorDialog(Window owner, string message)
        {
            this.InitializeComponent();
            // Setting Owner throws InvalidOperationException when owner has not been shown, for
            // example if an error happens during start-up.
            try
            {
                this.Owner = owner;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            catch (InvalidOperationException)
            {
                // Centre on screen instead, so the error can still be shown without an owner.
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Set after the try so the message appears whether or not an owner was attached.
            errorMessage.Text = message;
        }

        #region event handler

        //*********************************************************************
        /// <summary>
        /// Handled when OK button got clicked.
        /// </summary>
        //*********************************************************************
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // No DialogResult is set, so OK, X and Escape all end the dialog the same way.
            this.Close();
        }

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
            // FindResource throws ResourceReferenceKeyNotFoundException if the key is not in the
            // window or application resources.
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
        /// Handled when user key in.
        /// </summary>
        //*********************************************************************
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            //if the user hits the ESCAPE close the window
            if (e.Key.Equals(Key.Escape))
            {
                this.Close();
            }
        }

        #endregion event handler
    }
}

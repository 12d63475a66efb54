/*
 * Shows a command string in a text box inside its own window; SetCommandString fills the box, and
 * releasing the right mouse button over it selects all its text.
 */
using System.Windows;

namespace QuataTra.Controls
{
    /// <summary>
    /// Interaction logic for CommandStringDialogBox.xaml
    /// </summary>
    public partial class CommandStringDialogBox : Window
    {
        public CommandStringDialogBox()
        {
            InitializeComponent();
        }

        public void SetCommandString(string command)
        {
            this.TxtStringCommand.Text = command;
        }


        private void TxtStringCommand_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            (sender as System.Windows.Controls.TextBox).SelectAll();
        }

    }
}

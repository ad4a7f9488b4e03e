/*
 * Asks for a password typed twice, and a user name too when askName is true, and closes with a
 * true dialog result only once the input passes its checks; callers then read UserName and
 * Password.
 */
using System.Windows;
using Welvaria.Core.Local;

namespace Welvaria.Designer;

public partial class PasswordWindow : Window
{
    /// <param name="askName">
    /// True for the connection dialog, which needs a user name; false for the profile password,
    /// where the user is whoever opens the designer.
    /// </param>
    public PasswordWindow(bool askName)
    {
        InitializeComponent();

        // Hiding the name box also skips the name check in Ok_Click, which tests NameBox's
        // visibility.
        if (!askName)
        {
            NameLabel.Visibility = NameBox.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) => (askName ? (UIElement)NameBox : PasswordBox).Focus();
    }

    public string UserName => NameBox.Text;

    public string Password => PasswordBox.Password;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string? error = null;

        // Only the first failure is shown: an empty name with a short password reports just the
        // name.
        if (NameBox.Visibility == Visibility.Visible && NameBox.Text.Trim().Length == 0)
        {
            error = "Enter a user name.";
        }
        else if (PasswordBox.Password.Length < UserStore.MinPasswordLength)
        {
            error = $"A password must be at least {UserStore.MinPasswordLength} characters.";
        }
        else if (PasswordBox.Password != ConfirmBox.Password)
        {
            error = "The two passwords are different.";
        }

        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Closes the window; on error it stays open showing the message.
        DialogResult = true;
    }
}

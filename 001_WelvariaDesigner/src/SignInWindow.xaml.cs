using System.IO;
using System.Windows;
using Welvaria.Core.Local;

namespace Welvaria.Designer;

/// <summary>Asks a name and a password, and signs in with them; a refusal says so and asks again.</summary>
public partial class SignInWindow : Window
{
    public SignInWindow()
    {
        InitializeComponent();
        NameBox.Text = DesignerSettings.LastUser ?? "";
        // With the name remembered, only the password is left to type.
        Loaded += (_, _) => (NameBox.Text.Length > 0 ? (UIElement)PasswordBox : NameBox).Focus();
    }

    /// <summary>The person signed in, once OK has worked.</summary>
    public LocalUser? User { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string error;
        try
        {
            User = Session.Users.SignIn(NameBox.Text, PasswordBox.Password);
            if (User is not null)
            {
                DialogResult = true;
                return;
            }
            // The same words for a wrong name, a wrong password and a switched-off user, so the
            // message tells a guesser nothing.
            error = "The name or password is wrong, or this user is switched off.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "The users file can't be read: " + ex.Message;
        }

        ErrorText.Text = error;
        ErrorText.Visibility = Visibility.Visible;
        PasswordBox.Clear();
        PasswordBox.Focus();
    }
}

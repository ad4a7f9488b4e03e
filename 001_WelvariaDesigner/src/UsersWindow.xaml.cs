/*
 * A window for managing the house's users: it lists them from Session.Users, shows the chosen
 * user's admin, rights and disabled ticks, and writes edits back through Change, Add, SetPassword
 * and Remove. Each of those calls runs through Try, so the library's expected failures become a
 * red status line rather than an exception. A successful add, save or remove reloads the list, so
 * the window shows the stored state and not what was ticked. Changing the selection refills the
 * editor from the stored user.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Welvaria.Core.Local;

namespace Welvaria.Designer
{
    /// <summary>The house's users and what each may do.</summary>
    public partial class UsersWindow : Window
    {
        public UsersWindow()
        {
            InitializeComponent();
            // The signed-in user starts selected, or the first user in the list if that name is
            // not found.
            Reload(Session.UserName);
        }

        private LocalUser? Selected => (UserList.SelectedItem as Item)?.User;

        /// <summary>Lists the house's users again, keeping `select` chosen where it is still there.</summary>
        private void Reload(string? select)
        {
            // Sorted by the current culture, ignoring case, so "anna" comes before "Bob".
            var items = Session.Users.All()
                               .OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase)
                               .Select(u => new Item(u))
                               .ToList();
            UserList.ItemsSource = items;
            // Names match ignoring case. With no match, or a null name, the first item is chosen;
            // with no users at all, nothing is selected.
            UserList.SelectedItem = items.FirstOrDefault(i => string.Equals(i.User.Name, select, StringComparison.OrdinalIgnoreCase))
                                 ?? items.FirstOrDefault();
        }

        /// <summary>
        /// Loading and saving both walk these pairs, so a box and its flag must stay paired. A new
        /// array is built on each access.
        /// </summary>
        private (System.Windows.Controls.CheckBox Box, UserRights Right)[] Rights =>
            [(DesignBox, UserRights.Design), (PrintBox, UserRights.Print), (ChooseDataBox, UserRights.ChooseData),
             (ResetSerialsBox, UserRights.ResetSerials), (LogBox, UserRights.ViewPrintLog)];

        private void User_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            StatusText.Visibility = System.Windows.Visibility.Collapsed;
            // With nothing selected, for example an empty list, the editor is disabled.
            Editor.IsEnabled = Selected is not null;
            var user = Selected;
            if (user is null) return;

            UserTitle.Text = user.Name;
            UserInfo.Text = $"Added {user.CreatedUtc.ToLocalTime():d MMM yyyy}"
                            + (user.LastSignInUtc is { } last ? $" · last signed in {last.ToLocalTime():d MMM yyyy HH:mm}" : " · never signed in");
            AdminBox.IsChecked = user.IsAdmin;
            // An administrator shows every box ticked whatever their stored flags hold.
            foreach (var (box, right) in Rights) box.IsChecked = user.IsAdmin || user.Rights.HasFlag(right);
            DisabledBox.IsChecked = user.Disabled;
            RightsPanel.IsEnabled = !user.IsAdmin;
        }

        /// <summary>An administrator does everything, so the other ticks mean nothing for them.</summary>
        private void Admin_Click(object sender, RoutedEventArgs e)
        {
            // Unticking Admin re-enables the boxes but leaves them ticked, so the user must untick
            // the rights they don't want.
            RightsPanel.IsEnabled = !(AdminBox.IsChecked == true);
            if (AdminBox.IsChecked == true) foreach (var (box, _) in Rights) box.IsChecked = true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } user) return;
            // For example, Design and Log ticked gives UserRights.Design | UserRights.ViewPrintLog. Nothing
            // ticked gives UserRights.None.
            var rights = Rights.Where(r => r.Box.IsChecked == true).Aggregate(UserRights.None, (all, r) => all | r.Right);

            // For an administrator every box is ticked, so all five flags are sent along with the
            // admin flag.
            if (Try(() => Session.Users.Change(user.Name, AdminBox.IsChecked == true, rights, DisabledBox.IsChecked == true)))
            {
                // The reload refreshes the "(admin)" and "(off)" suffixes in the list.
                Reload(user.Name);
                Show($"Saved. {user.Name}'s changes apply the next time they sign in.", error: false);
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PasswordWindow(askName: true) { Owner = this };
            if (dialog.ShowDialog() != true) return;

            // A new user starts as a non-admin with only Print. The reload then looks for them by
            // the trimmed name.
            if (Try(() => Session.Users.Add(dialog.UserName, dialog.Password, false, UserRights.Print)))
            {
                Reload(dialog.UserName.Trim());
                Show($"Added {dialog.UserName.Trim()}. They may print; tick what else they may do, then Save changes.", error: false);
            }
        }

        private void Password_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } user) return;
            var dialog = new PasswordWindow(askName: false) { Owner = this, Title = "New password for " + user.Name };
            if (dialog.ShowDialog() != true) return;

            if (Try(() => Session.Users.SetPassword(user.Name, dialog.Password)))
                Show($"{user.Name}'s password is changed.", error: false);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } user) return;
            // Removing the signed-in account is refused before any prompt is shown.
            if (string.Equals(user.Name, Session.UserName, StringComparison.OrdinalIgnoreCase))
            {
                Show("You can't remove yourself while signed in.", error: true);
                return;
            }
            // No is the default answer, so pressing Enter does not remove the user.
            if (MessageBox.Show(this, $"Remove {user.Name}? Their prints stay in the print log.", "Remove user", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                != MessageBoxResult.Yes) return;

            // Reloading with null selects the first remaining user.
            if (Try(() => Session.Users.Remove(user.Name))) Reload(null);
        }

        /// <summary>Runs an action, and shows the library's complaints in-window.</summary>
        private bool Try(Action action)
        {
            // Only these three exception types are shown in the window; any other exception
            // propagates to the caller.
            try { action(); return true; }
            catch (Exception ex) when (ex is UserException or IOException or UnauthorizedAccessException)
            {
                Show(ex.Message, error: true);
                return false;
            }
        }

        private void Show(string message, bool error)
        {
            StatusText.Text = message;
            StatusText.Foreground = error ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.Black;
            StatusText.Visibility = System.Windows.Visibility.Visible;
        }

        private sealed record Item(LocalUser User)
        {
            /// <summary>
            /// For example, a disabled administrator named Sam is listed as "Sam (admin) (off)".
            /// </summary>
            public string Display => User.Name + (User.IsAdmin ? " (admin)" : "") + (User.Disabled ? " (off)" : "");
        }
    }
}

using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using Welvaria.Core.Licensing;
using Welvaria.Core.Local;

namespace Welvaria.Designer;

/// <summary>
/// The start: where a test build stands, the files everyone on this computer shares, signing in,
/// then the main window with the label named on the command line, if any.
/// </summary>
public partial class App : Application
{
    /// <summary>Every right. The first user gets them all, as well as being the admin.</summary>
    private const UserRights AllRights =
        UserRights.Design | UserRights.Print | UserRights.ChooseData | UserRights.ResetSerials | UserRights.ViewPrintLog;

    /// <summary>Where this test build stands now, or null for a full build.</summary>
    public static TestBuildStatus? TestBuild =>
        Welvaria.Core.Licensing.TestBuild.Check(BuildInfo.BuiltUtc, BuildInfo.TestDays, DateTime.UtcNow, DesignerSettings.LastSeenUtc);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var now = DateTime.UtcNow;
        var lastSeen = DesignerSettings.LastSeenUtc;
        // The latest time seen is kept, so turning the clock back gives a test build no more days.
        DesignerSettings.LastSeenUtc = lastSeen > now ? lastSeen : now;

        string folder;
        try { folder = SharedFolder(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "welvaria can't start", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }
        Session.Users = new UserStore(Path.Combine(folder, "users.json"));
        Session.Serials = new SerialCounters(Path.Combine(folder, "serials.json"));
        Session.Log = new PrintLog(Path.Combine(folder, "printlog.jsonl"));

        // Nobody signed in, nothing to show: cancelling ends the program.
        if (!SignIn(null))
        {
            Shutdown();
            return;
        }

        var main = new MainWindow();
        MainWindow = main;
        // Until now no window was the main one, so closing the sign-in did not end the program.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        if (e.Args.Length > 0) main.LoadFile(e.Args[0]);
    }

    /// <summary>
    /// Signs someone in. With no users yet this asks for the first one, who becomes the admin;
    /// otherwise for a name and a password. False when cancelled or the users can't be read; the
    /// person signed in before stays in <see cref="Session.User"/> then.
    /// </summary>
    public static bool SignIn(Window? owner)
    {
        var where = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        try
        {
            while (!Session.Users.HasUsers)
            {
                var first = new PasswordWindow(askName: true)
                {
                    Owner = owner, WindowStartupLocation = where, Title = "Create the administrator"
                };
                if (first.ShowDialog() != true) return false;
                try
                {
                    Session.Users.Add(first.UserName, first.Password, true, AllRights);
                    // Signing in records the time, as every later start does.
                    return SignedIn(Session.Users.SignIn(first.UserName, first.Password));
                }
                catch (UserException ex)
                {
                    Tell(owner, ex.Message, "Can't add the user");
                }
            }

            var window = new SignInWindow { Owner = owner, WindowStartupLocation = where };
            return window.ShowDialog() == true && SignedIn(window.User);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tell(owner, ex.Message, "Can't sign in");
            return false;
        }
    }

    private static bool SignedIn(LocalUser? user)
    {
        if (user is null) return false;
        Session.User = user;
        DesignerSettings.LastUser = user.Name;
        return true;
    }

    private static void Tell(Window? owner, string message, string title)
    {
        // A message box takes no owner before the main window is open.
        if (owner is null) MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        else MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// The folder for the users, serial numbers and print log, shared by everyone who signs in to
    /// this computer.
    /// </summary>
    private static string SharedFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "welvaria");
        if (Directory.Exists(folder)) return folder;

        var made = Directory.CreateDirectory(folder);
        // Windows lets only the Windows user who made a file there change it; these files are
        // changed by everyone, so every user of the computer may change what the folder holds.
        try
        {
            var access = made.GetAccessControl();
            access.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
            made.SetAccessControl(access);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or PlatformNotSupportedException) { }
        return folder;
    }
}

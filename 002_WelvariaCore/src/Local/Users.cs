namespace Welvaria.Core.Local;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Welvaria.Core.Labels;

/// <summary>
/// A user in the users file. Who the users are is kept in a file the
/// organization shares, so signing in on another computer uses the same people.
/// </summary>
public sealed class LocalUser
{
    public string Name { get; set; } = "";

    public bool IsAdmin { get; set; }

    /// <summary>What the user is allowed to do, besides anything an
    /// administrator is allowed.</summary>
    public UserRights Rights { get; set; } = UserRights.Print;

    public bool Disabled { get; set; }

    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";
    public int Iterations { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime? LastSignInUtc { get; set; }

    /// <summary>
    /// An admin passes every check. Anyone else needs every flag asked for, not just one. Asking
    /// for no rights always passes.
    /// </summary>
    public bool Can(UserRights rights) => IsAdmin || (Rights & rights) == rights;
}

/// <summary>
/// A change to the users that was not allowed, with a message that says why.
/// </summary>
public sealed class UserException(string message) : Exception(message);

/// <summary>
/// The users, kept in one file the group shares - each person's password is
/// kept as a hash, never as the password itself, and changing the users is
/// always on a copy of the whole list read and written under one lock.
/// </summary>
public sealed class UserStore
{
    public const int MinPasswordLength = 6;

    private const int HashIterations = 210_000;

    private string file;

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public UserStore(string path) => file = path;

    public IReadOnlyList<LocalUser> All() => Read();

    public bool HasUsers => Read().Count > 0;

    /// <summary>Sign in with a name and a password - the check and marking
    /// the user signed in happen under one lock.</summary>
    public LocalUser? SignIn(string name, string password)
    {
        LocalUser? signedIn = null;

        // This runs under the write lock because a good sign-in records the time. A failed sign-in
        // changes nothing but still rewrites the same list.
        Update(users =>
        {
            var user = Find(users, name);

            // A disabled user is refused even with the right password.
            if (user is null || user.Disabled || !Verify(user, password)) return;

            user.LastSignInUtc = DateTime.UtcNow;
            signedIn = user;
        });

        return signedIn;
    }

    public LocalUser Add(string name, string password, bool isAdmin, UserRights rights)
    {
        name = CheckName(name);
        // The password is not trimmed, and its Length counts UTF-16 characters.
        CheckPassword(password);

        var user = new LocalUser
        {
            Name = name,
            IsAdmin = isAdmin,
            Rights = rights,
            CreatedUtc = DateTime.UtcNow
        };
        // Hashing is slow on purpose (210,000 rounds), so it is done before the lock is taken and
        // others are not kept waiting for it.
        SetHash(user, password);

        Update(users =>
        {
            // Names match ignoring case and surrounding spaces, so "admin" and " ADMIN " are the
            // same user.
            if (Find(users, name) is not null)
                throw new UserException($"There is already a user called '{name}'.");

            // The first user ever added is always an admin - otherwise nobody
            // could ever sign in to add one.
            if (users.Count == 0) user.IsAdmin = true;

            users.Add(user);
        });

        return user;
    }

    /// <summary>Change what the user is allowed to do, and whether they can
    /// sign in at all.</summary>
    public void Change(string name, bool isAdmin, UserRights rights, bool disabled)
    {
        Update(users =>
        {
            var user = Find(users, name)
                ?? throw new UserException($"There is no user called '{name}'.");

            user.IsAdmin = isAdmin;
            user.Rights = rights;
            user.Disabled = disabled;

            // Throwing here, inside the change, happens before the file is written, so the whole
            // change is dropped.
            KeepAnAdmin(users);
        });
    }

    public void SetPassword(string name, string password)
    {
        CheckPassword(password);

        Update(users =>
        {
            var user = Find(users, name)
                ?? throw new UserException($"There is no user called '{name}'.");

            SetHash(user, password);
        });
    }

    public void Remove(string name)
    {
        Update(users =>
        {
            // Removing a name that is not there changes nothing.
            users.RemoveAll(u => string.Equals(u.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            KeepAnAdmin(users);
        });
    }

    /// <summary>Without this nobody can change the users any more, so it is
    /// not allowed.</summary>
    private static void KeepAnAdmin(List<LocalUser> users)
    {
        // An empty list passes, because Add then makes the first user an admin.
        if (users.Count > 0 && !users.Any(u => u.IsAdmin && !u.Disabled))
            throw new UserException("There must always be at least one admin who can sign in.");
    }

    private static string CheckName(string name)
    {
        name = name.Trim();

        // The length is checked after trimming, so a name of only spaces is refused.
        if (name.Length is 0 or > 50)
            throw new UserException("A user name must be 1 to 50 characters.");

        return name;
    }

    private static void CheckPassword(string password)
    {
        if (password.Length < MinPasswordLength)
            throw new UserException(
                $"A password must be at least {MinPasswordLength} characters.");
    }

    private static LocalUser? Find(List<LocalUser> users, string name)
        => users.FirstOrDefault(u => string.Equals(
            u.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    private static void SetHash(LocalUser user, string password)
    {
        // Each hash gets a new random salt, so equal passwords give different hashes.
        var salt = RandomNumberGenerator.GetBytes(16);

        user.Salt = Convert.ToBase64String(salt);
        user.Iterations = HashIterations;
        user.Hash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            password, salt, HashIterations, HashAlgorithmName.SHA256, 32));
    }

    private static bool Verify(LocalUser user, string password)
    {
        try
        {
            var expected = Convert.FromBase64String(user.Hash);

            // The rounds and length come from the stored record, not the constants, so hashes made
            // with other settings still verify.
            var actual = Rfc2898DeriveBytes.Pbkdf2(
                password,
                Convert.FromBase64String(user.Salt),
                user.Iterations,
                HashAlgorithmName.SHA256,
                expected.Length);

            // This takes the same time wherever the bytes differ, so timing says nothing about how
            // close a guess was.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException)
        {
            return false;  // The record is damaged - treated as a wrong password.
        }
    }

    private List<LocalUser> Read()
    {
        if (!File.Exists(file)) return new List<LocalUser>();

        using var stream = LockedFile.Open(file, FileAccess.Read, FileShare.ReadWrite);
        return Parse(stream);
    }

    private void Update(Action<List<LocalUser>> change)
    {
        using var stream = LockedFile.Open(file, FileAccess.ReadWrite, FileShare.None);

        var users = Parse(stream);
        change(users);

        // The old text is cut before writing, so no old bytes remain after a shorter list.
        stream.SetLength(0);
        JsonSerializer.Serialize(stream, users, Options);
    }

    private static List<LocalUser> Parse(FileStream file)
    {
        if (file.Length == 0) return new List<LocalUser>();

        try
        {
            return JsonSerializer.Deserialize<List<LocalUser>>(file, Options)
                ?? new List<LocalUser>();
        }
        catch (JsonException ex)
        {
            // A damaged file is an error, not an empty list. Reading it as empty would let the
            // next user added become an admin.
            throw new IOException(
                $"The users file '{file.Name}' is damaged: {ex.Message}", ex);
        }
    }
}

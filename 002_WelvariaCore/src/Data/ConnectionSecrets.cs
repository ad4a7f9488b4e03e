using System.Data.Common;

namespace Welvaria.Core.Data;

/// <summary>
/// Keeping passwords out of connection strings. The label format is human-editable text people
/// send around and commit, so a password standing in it can't be the normal place for one:
/// it is split out of the connection string and merged back in when connecting.
/// </summary>
public static class ConnectionSecrets
{
    /// <summary>
    /// Matched ignoring case, so "PWD" and "Password" both count.
    /// </summary>
    private static readonly string[] SecretKeys = ["password", "pwd"];

    /// <summary>A connection string with its secrets removed and on their own (a second string with
    /// the same keys), or the string untouched and null when there are none. The secret keeps the
    /// key as the string spells it.</summary>
    public static (string Connection, string? Secret) Split(DatabaseKind kind, string connection)
    {
        var builder = Builder(kind, connection);
        // Only the key the string itself spells matters: it's what a connection reads.
        var key = builder.Keys.Cast<string>().FirstOrDefault(
            k => SecretKeys.Contains(k, StringComparer.OrdinalIgnoreCase));
        // Even with no secret, the string returns as the builder writes it, not as the caller's
        // exact text.
        if (key == null) return (builder.ConnectionString, null);

        // The secret gets a builder of the same kind, so its quoting follows the same rules and
        // Merge can read it back.
        var secret = Builder(kind, "");
        secret[key] = builder[key];
        builder.Remove(key);
        return (builder.ConnectionString, secret.ConnectionString);
    }

    /// <summary>A connection string with a secret string's values laid over it.</summary>
    public static string Merge(DatabaseKind kind, string connection, string? secret)
    {
        // A null or empty secret returns the connection unparsed, so a malformed one isn't
        // reported here.
        if (string.IsNullOrEmpty(secret)) return connection;
        var builder = Builder(kind, connection);
        var overlay = Builder(kind, secret);
        // Overlay values replace any value already present under the same key.
        foreach (string key in overlay.Keys) builder[key] = overlay[key];
        return builder.ConnectionString;
    }

    /// <summary>A builder over the connection string, following ODBC's rules for ODBC
    /// sources.</summary>
    private static DbConnectionStringBuilder Builder(DatabaseKind kind, string connection)
    {
        try
        {
            // True selects ODBC rules for quoting and braces. Any other kind uses the general
            // rules.
            return new DbConnectionStringBuilder(kind == DatabaseKind.Odbc)
                { ConnectionString = connection };
        }
        // A malformed connection string is reported as a format problem.
        catch (ArgumentException ex)
        {
            // FormatException matches what data-file loading raises, so callers handle one
            // exception type for a bad source.
            throw new FormatException("The connection details aren't valid: " + ex.Message, ex);
        }
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Welvaria.Core.Labels;

namespace Welvaria.Designer;

/// <summary>
/// Database passwords kept out of the label file: on this computer, for this Windows user only,
/// encrypted with DPAPI the way the Print window keeps its connection. Each is found by the
/// source's kind and its connection without the password.
/// </summary>
public static class ConnectionSecretStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "welvaria", "secrets.json");

    /// <summary>The password kept for this connection, or null when none is kept or it can't be read.</summary>
    public static string? Get(DataSourceKind kind, string connection)
    {
        if (!Load().TryGetValue(Key(kind, connection), out var stored)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Damaged, or kept by another Windows user: as if none were kept.
            return null;
        }
    }

    /// <summary>Keeps the password for this connection, in place of any kept before.</summary>
    public static void Set(DataSourceKind kind, string connection, string secret)
    {
        var all = Load();
        all[Key(kind, connection)] = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        // A failed write keeps nothing, so the password must be typed in the connection again.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string Key(DataSourceKind kind, string connection) => kind + "|" + connection;

    private static Dictionary<string, string> Load()
    {
        // A missing or unreadable file keeps no passwords.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
}

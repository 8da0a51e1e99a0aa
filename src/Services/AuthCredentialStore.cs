using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MimeLix.Windows.Services;

public sealed record SavedCredentials(string Username, string Password);

/// <summary>
/// The login kept while "keep me connected" is on: credentials.json beside settings.json. On
/// Windows the password is sealed with DPAPI for the current user, so the file is useless on
/// another account or machine; elsewhere it is stored as is.
/// </summary>
public sealed class AuthCredentialStore
{
    private readonly string _filePath;

    public AuthCredentialStore(string? appDataDirectory = null)
    {
        var directory = string.IsNullOrWhiteSpace(appDataDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MimeLix TV")
            : Path.GetFullPath(appDataDirectory);
        _filePath = Path.Combine(directory, "credentials.json");
    }

    public void Save(string username, string password)
    {
        var sealedPassword = OperatingSystem.IsWindows() ? Protect(password) : password;
        var json = JsonSerializer.Serialize(
            new StoredCredentials(username, sealedPassword, OperatingSystem.IsWindows()),
            JsonOptions.Default);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath + ".tmp", json);
            File.Move(_filePath + ".tmp", _filePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PerformanceLog.Write($"Credenciais nao salvas: {ex.GetType().Name}");
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(_filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PerformanceLog.Write($"Credenciais nao apagadas: {ex.GetType().Name}");
        }
    }

    /// <summary>False when nothing is saved or the file cannot be read back (e.g. another user's).</summary>
    public bool TryLoad(out SavedCredentials saved)
    {
        saved = null!;
        try
        {
            if (!File.Exists(_filePath))
            {
                return false;
            }

            var stored = JsonSerializer.Deserialize<StoredCredentials>(File.ReadAllText(_filePath), JsonOptions.Default);
            if (stored is null || string.IsNullOrEmpty(stored.Username) || stored.Password is null)
            {
                return false;
            }

            saved = new SavedCredentials(
                stored.Username,
                stored.Protected ? Unprotect(stored.Password) : stored.Password);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or CryptographicException or FormatException)
        {
            PerformanceLog.Write($"Credenciais salvas ilegiveis: {ex.GetType().Name}");
            return false;
        }
    }

    // Kept out of line so the DPAPI assembly, which only Windows has, is loaded only when used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Protect(string password) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Unprotect(string password) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(password), null, DataProtectionScope.CurrentUser));

    private sealed record StoredCredentials(string Username, string Password, bool Protected);
}

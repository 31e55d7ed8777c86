/*
 * Stores a username and password pair in cred.dat under LocalApplicationData\QuabeZo. Save writes
 * them as JSON with the keys u and p and encrypts the bytes with ProtectedData for the current
 * user. Load reverses these steps and returns null instead of throwing. Clear deletes the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuabeZo.Services;

/// <summary>
/// Lưu MSSV + mật khẩu mã hoá DPAPI (chỉ user Windows hiện tại mới giải mã được).
/// </summary>
public static class CredentialService
{
    private static string CredPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuabeZo", "cred.dat");

    public static void Save(string username, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredPath)!);
        var json = JsonSerializer.Serialize(new { u = username, p = password });
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        // Any existing file is overwritten.
        File.WriteAllBytes(CredPath, protectedBytes);
    }

    public static (string User, string Pass)? Load()
    {
        try
        {
            if (!File.Exists(CredPath))
                return null;
            // Reading or decrypting fails under another Windows account or on a damaged file; the
            // catch below turns that into null.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(CredPath), null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(bytes);
            using var doc = JsonDocument.Parse(json);
            string user = doc.RootElement.TryGetProperty("u", out var su) ? su.GetString() ?? "" : "";
            string pass = doc.RootElement.TryGetProperty("p", out var sp) ? sp.GetString() ?? "" : "";
            // A blank or missing field counts as no saved login.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
                return null;
            return (user, pass);
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(CredPath))
                File.Delete(CredPath);
        }
        catch { }
    }

}

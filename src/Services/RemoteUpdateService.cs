/*
 * Checks a remote JSON manifest for a newer version and installs it. GetManifestUrl chooses the
 * manifest address from an update_url.txt next to the executable and otherwise falls back to the
 * built-in default. CheckForUpdateAsync fetches and validates that manifest, and returns it only
 * when its version is greater than CurrentVersion. DownloadAndApplyAsync takes that result,
 * downloads the package into a temp folder and hands installation to a separate process: either a
 * silent installer, or a batch script that unpacks a zip over the app folder and restarts the app.
 * Both network calls share one HttpClient with a 10-second timeout.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace QuabeZo.Services;

/// <summary>
/// Kiểm tra và áp dụng cập nhật tự động từ link hosting (update_url.txt).
/// Bạn chỉ cần cập nhật 2 file trên mạng: version.json + QuabeZo_Update.zip
/// </summary>
public static class RemoteUpdateService
{
    /// <summary>
    /// Must stay a string that Version.TryParse accepts, because the manifest version is compared
    /// against it; for example, a manifest "v7.2.0" is trimmed to 7.2.0, which is greater than
    /// 7.1.0.
    /// </summary>
    public const string CurrentVersion = "7.1.0";
    public const string DefaultManifestUrl = "https://app-updates.example/version.json";

    /// <summary>
    /// A single static client is reused for both the manifest request and the package download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static string GetManifestUrl()
    {
        try
        {
            var urlFile = Path.Combine(AppContext.BaseDirectory, "update_url.txt");
            if (File.Exists(urlFile))
            {
                var url = File.ReadAllText(urlFile).Trim();
                // Only https addresses from the file are used; a missing file, other text, an
                // empty file or any read error falls back to the default.
                if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return url;
            }
        }
        catch { }
        return DefaultManifestUrl;
    }

    public static async Task<RemoteUpdateInfo?> CheckForUpdateAsync()
    {
        var manifestUrl = GetManifestUrl();
        if (string.IsNullOrWhiteSpace(manifestUrl))
            return null;

        try
        {
            // bust CDN cache
            var bust = manifestUrl.Contains('?') ? "&" : "?";
            // Appends the current Unix seconds as a t parameter, joined with & when the URL
            // already has a query string, so each check requests a distinct URL.
            var json = await Http.GetStringAsync($"{manifestUrl}{bust}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var info = JsonSerializer.Deserialize<RemoteUpdateInfo>(json, opts);
            // Property names bind case-insensitively. A manifest with no version, no package URL
            // or a non-https package URL is treated as having no update.
            if (info == null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.UpdateUrl)
                || !info.UpdateUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;

            // A leading v or V is stripped. An unparseable, equal or older version returns null,
            // as does any network or JSON error caught below.
            if (Version.TryParse(info.Version.TrimStart('v', 'V'), out var remote) &&
                Version.TryParse(CurrentVersion, out var local) &&
                remote > local)
            {
                return info;
            }
        }
        catch { }

        return null;
    }

    public static async Task<(bool ok, string message)> DownloadAndApplyAsync(RemoteUpdateInfo info)
    {
        try
        {
            // The folder is wiped and recreated on every attempt, so no files from an earlier
            // download are extracted again.
            var tempDir = Path.Combine(Path.GetTempPath(), "QuabeZo_Update");
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);

            // The package kind depends only on whether the URL ends in .exe; anything else is
            // handled as a zip.
            var isExe = info.UpdateUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            var downloadPath = Path.Combine(tempDir, isExe ? "QuabeZo_Setup.exe" : "QuabeZo_Update.zip");

            // ResponseHeadersRead streams the body straight to disk instead of buffering it. The
            // using blocks close the file before it is launched or extracted.
            using (var resp = await Http.GetAsync(info.UpdateUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(downloadPath);
                await resp.Content.CopyToAsync(fs);
            }

            // The installer is started through the shell and the method returns at once, so
            // success means the installer started, not that it finished.
            if (isExe)
            {
                // Cập nhật bằng bộ cài Inno Setup
                Process.Start(new ProcessStartInfo(downloadPath, "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS") { UseShellExecute = true });
                return (true, "Đang chạy bộ cài cập nhật...");
            }

            var appDir = AppContext.BaseDirectory.TrimEnd('\\');
            var exePath = Path.Combine(appDir, "QuabeZo.exe");
            var batPath = Path.Combine(tempDir, "apply_update.bat");
            // Single quotes are doubled because both paths go inside PowerShell single-quoted
            // strings, where '' stands for one quote; for example, C:\A'B becomes C:\A''B.
            var psDownloadPath = downloadPath.Replace("'", "''");
            var psAppDir = appDir.Replace("'", "''");
            // The script waits 2 seconds, force-kills the running executable so its files are
            // unlocked, expands the zip over the app folder with overwrite, then starts the app
            // again.
            var script = $@"@echo off
timeout /t 2 /nobreak >nul
taskkill /f /im QuabeZo.exe >nul 2>nul
powershell -NoProfile -ExecutionPolicy Bypass -Command ""Expand-Archive -LiteralPath '{psDownloadPath}' -DestinationPath '{psAppDir}' -Force""
start """" ""{exePath}""
exit /b 0";
            File.WriteAllText(batPath, script);

            // The script runs in a hidden cmd process and this call does not wait for it; its
            // taskkill ends this process if it is still running.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + batPath + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });

            return (true, "Đang áp dụng bản cập nhật và khởi động lại app...");
        }
        catch (Exception ex)
        {
            // Any failure during temp setup, download or launch is returned as a false result
            // carrying the exception message, not thrown.
            return (false, "Tải cập nhật thất bại: " + ex.Message);
        }
    }
}

/*
 * RemoteUpdateService against a manifest and an update package that the test serves over HTTPS on
 * 127.0.0.1, under a self-signed "localhost" certificate trusted for the test's run only. The
 * default manifest host is never called.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using QuabeZo.Services;

namespace QuabeZo.Tests;

/// <summary>
/// A loopback HTTPS server answering GET with the bytes set for the path (query left out), or
/// 404, and counting the requests per path.
/// </summary>
public sealed class LocalHttpsServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which is read back after Start to build BaseUrl.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _cert;
    /// <summary>
    /// Keyed by path without the query; tests fill it before the request is made.
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new();
    /// <summary>
    /// Written by the serving tasks under a lock. CheckWithManifest reads it to prove that a
    /// request really arrived.
    /// </summary>
    public Dictionary<string, int> Hits { get; } = new();
    public string BaseUrl { get; }

    public LocalHttpsServer()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var ski = new X509SubjectKeyIdentifierExtension(req.PublicKey, false);
        // Basic constraints mark the certificate as a CA, and the two key identifiers make it its
        // own issuer. Added to the root store, it then validates as its own trust anchor.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(ski);
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(ski));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        // The subject alternative name localhost is what the host name check matches, because
        // BaseUrl uses localhost rather than the loopback IP.
        req.CertificateExtensions.Add(san.Build());
        // Starting one day back keeps the certificate valid from the moment it is made and for a
        // week after.
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        // Reloading from the PFX export gives a certificate with its private key in a form
        // SslStream can use as a server certificate.
        _cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            // A public-only copy goes into the current user's root store, so normal validation in
            // the service accepts the server. Dispose removes it again.
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(_cert.RawData));
        }

        _listener.Start();
        BaseUrl = $"https://localhost:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        // The accept loop runs in the background and is never awaited. It ends when Stop in
        // Dispose makes AcceptTcpClientAsync throw.
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            // Each connection gets its own task, so accepting continues while one is served.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        using (var ssl = new SslStream(client.GetStream()))
        {
            try
            {
                await ssl.AuthenticateAsServerAsync(_cert);
                var reader = new StreamReader(ssl, Encoding.ASCII, false, 1024, leaveOpen: true);
                // Takes the target, the second word of the request line, and drops any query
                // string.
                var path = (await reader.ReadLineAsync() ?? "").Split(' ')[1].Split('?')[0];
                // Reads and discards header lines up to the blank line that ends them; any body is
                // not read.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                // Connections run concurrently, and Dictionary does not support concurrent writes,
                // hence the lock.
                lock (Hits) Hits[path] = Hits.GetValueOrDefault(path) + 1;
                var found = Files.TryGetValue(path, out var body);
                body ??= [];
                // Content-Length marks where the body ends, and Connection: close tells the client
                // the connection is not reused.
                var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await ssl.WriteAsync(Encoding.ASCII.GetBytes(head));
                await ssl.WriteAsync(body);
                await ssl.FlushAsync();
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // Stopping the listener ends the accept loop. The trusted certificate is then removed by
        // matching a copy made from the same raw bytes.
        _listener.Stop();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(X509CertificateLoader.LoadCertificate(_cert.RawData));
    }
}

/// <summary>
/// xUnit creates the server once for this class but a new test object for each test, so the
/// constructor and Dispose run around every test.
/// </summary>
public class RemoteUpdateServiceTests : IClassFixture<LocalHttpsServer>, IDisposable
{
    /// <summary>
    /// The file sits next to the test binaries.
    /// </summary>
    private static readonly string UrlFile = Path.Combine(AppContext.BaseDirectory, "update_url.txt");
    private readonly LocalHttpsServer _server;

    public RemoteUpdateServiceTests(LocalHttpsServer server)
    {
        _server = server;
        // The trailing newline is expected to be trimmed, as NonHttpsLine_IsIgnored checks.
        File.WriteAllText(UrlFile, server.BaseUrl + "/version.json\n");
    }

    public void Dispose() => File.Delete(UrlFile);

    private async Task<RemoteUpdateInfo?> CheckWithManifest(string json)
    {
        _server.Files["/version.json"] = Encoding.UTF8.GetBytes(json);
        var before = _server.Hits.GetValueOrDefault("/version.json");
        var info = await RemoteUpdateService.CheckForUpdateAsync();
        // The answer comes from the served manifest, not from a failed request.
        Assert.Equal(before + 1, _server.Hits.GetValueOrDefault("/version.json"));
        return info;
    }

    [Theory]
    [InlineData("7.2.0")]
    [InlineData("v7.2.0")]
    public async Task NewerVersion_IsReturned(string version)
    {
        // In a $$ raw string, single braces are literal JSON and {{version}} is interpolated. This
        // theory and the next pass only while the app's own version is at least 7.1.0 and below
        // 7.2.0.
        var info = await CheckWithManifest($$"""{ "version": "{{version}}", "updateUrl": "https://localhost/QuabeZo_Update.zip", "notes": "Sửa lỗi" }""");

        Assert.NotNull(info);
        // A leading v is accepted, and the version comes back as written.
        Assert.Equal((version, "https://localhost/QuabeZo_Update.zip", "Sửa lỗi"), (info.Version, info.UpdateUrl, info.Notes));
    }

    /// <summary>
    /// In order, the cases are the same version, an older version, no version, no update URL, and a
    /// plain http update URL; each must give null.
    /// </summary>
    [Theory]
    [InlineData("""{ "version": "7.1.0", "updateUrl": "https://localhost/u.zip" }""")]
    [InlineData("""{ "version": "7.0.9", "updateUrl": "https://localhost/u.zip" }""")]
    [InlineData("""{ "updateUrl": "https://localhost/u.zip" }""")]
    [InlineData("""{ "version": "8.0.0" }""")]
    [InlineData("""{ "version": "8.0.0", "updateUrl": "http://localhost/u.zip" }""")]
    public async Task SameOrOlderVersion_OrIncompleteOrPlainHttpManifest_GivesNull(string json) =>
        Assert.Null(await CheckWithManifest(json));

    [Fact]
    public void NonHttpsLine_IsIgnored()
    {
        Assert.Equal(_server.BaseUrl + "/version.json", RemoteUpdateService.GetManifestUrl());

        // Once the scheme is http the line is not used, so the default manifest URL comes back.
        // That URL is only compared, never requested.
        File.WriteAllText(UrlFile, _server.BaseUrl.Replace("https", "http") + "/version.json");

        Assert.Equal(RemoteUpdateService.DefaultManifestUrl, RemoteUpdateService.GetManifestUrl());
    }

    [Fact]
    public async Task DownloadAndApply_SavesThePackageAndWritesTheApplyScript()
    {
        var package = Encoding.UTF8.GetBytes("PK zip bytes " + Guid.NewGuid());
        _server.Files["/QuabeZo_Update.zip"] = package;
        // The service is expected to put both the package and the script in this folder under the
        // temp path.
        var tempDir = Path.Combine(Path.GetTempPath(), "QuabeZo_Update");
        var zip = Path.Combine(tempDir, "QuabeZo_Update.zip");

        // Starting cmd.exe only works on Windows, so the returned flag is not asserted.
        await RemoteUpdateService.DownloadAndApplyAsync(new RemoteUpdateInfo { Version = "7.2.0", UpdateUrl = _server.BaseUrl + "/QuabeZo_Update.zip" });

        // Random GUID content shows the bytes came from this download, not from a file left over.
        Assert.Equal(package, File.ReadAllBytes(zip));
        var bat = File.ReadAllText(Path.Combine(tempDir, "apply_update.bat"));
        // The script must expand the package over the app folder, which is BaseDirectory without
        // its trailing backslash.
        Assert.Contains($"Expand-Archive -LiteralPath '{zip}' -DestinationPath '{AppContext.BaseDirectory.TrimEnd('\\')}' -Force", bat);
        Assert.Contains("QuabeZo.exe", bat);
        Directory.Delete(tempDir, true);
    }
}

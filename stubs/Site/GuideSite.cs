/*
 * Stand-in for the guide website (https://guide-site.example) and its offline bundle
 * (https://guide-data.example/offline/). It zips its pages, publishes version.json with the zip's
 * size and SHA-256, and serves both names over TLS, under a certificate it makes, behind an HTTP
 * proxy on 127.0.0.1 that answers CONNECT for those two names only and forwards nothing. Start
 * points .NET's HttpClient and certificate checks at it; the host points Chromium at ProxyAddress.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GuideSite;

public sealed class Site
{
    public const string PagesHost = "guide-site.example";
    public const string DataHost = "guide-data.example";

    private static Site? _started;

    private readonly string _pages = Path.Combine(AppContext.BaseDirectory, "pages");
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    private Site()
    {
        Zip = MakeZip(_pages);
        Sha256 = Convert.ToHexString(SHA256.HashData(Zip)).ToLowerInvariant();
        _certificate = MakeCertificate();
    }

    public byte[] Zip { get; }
    public string Sha256 { get; }

    /// <summary>The checksum that version.json publishes; a test may set a wrong one.</summary>
    public string? PublishedSha256 { get; set; }

    public string ProxyAddress => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Starts the site once per process and points HttpClient and the trusted certificates at it.</summary>
    public static Site Start()
    {
        lock (typeof(Site))
        {
            if (_started != null) return _started;
            var site = new Site();
            var pem = Path.Combine(Path.GetTempPath(), $"guide-site-{Environment.ProcessId}.pem");
            File.WriteAllText(pem, site._certificate.ExportCertificatePem());
            // OpenSSL reads the native environment, so the managed one alone would not reach it.
            setenv("SSL_CERT_FILE", pem, 1);
            site._listener.Start();
            HttpClient.DefaultProxy = new WebProxy(site.ProxyAddress) { BypassProxyOnLocal = true };
            _ = site.Accept();
            return _started = site;
        }
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static byte[] MakeZip(string pages)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            foreach (var file in Directory.GetFiles(pages, "*", SearchOption.AllDirectories).Order())
                archive.CreateEntryFromFile(file, Path.GetRelativePath(pages, file).Replace('\\', '/'));
        return zip.ToArray();
    }

    private static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Guide site stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(PagesHost);
        names.AddDnsName(DataHost);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }

    private async Task Accept()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = (await ReadHead(stream))?.Split(' ');
                var host = request is { Length: 3 } ? request[1].Split(':')[0] : "";
                if (request?[0] != "CONNECT" || host is not (PagesHost or DataHost))
                {
                    await stream.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                    return;
                }
                await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                await using var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(_certificate);
                while (await ReadHead(tls) is { } line)
                    await Answer(tls, host, line.Split(' '));
            }
            catch (Exception)
            {
                // The browser or client went away.
            }
        }
    }

    /// <summary>The request line; the headers are read and passed over. Null at the end of the stream.</summary>
    private static async Task<string?> ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(one) == 0) return null;
            head.Append((char)one[0]);
        }
        return head.ToString().Split("\r\n")[0];
    }

    private async Task Answer(Stream stream, string host, string[] request)
    {
        var path = Uri.UnescapeDataString(request.Length == 3 ? request[1].Split('?')[0] : "/");
        var (status, type, body) = host == DataHost ? Data(path) : Page(path);
        Console.WriteLine($"[site] {request[0]} {host}{path} {status}");
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n"
            + $"Content-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\n\r\n"));
        if (request[0] == "HEAD") return;
        // The bundle comes in slices, as over a real line, so a download shows its progress.
        var slice = path.EndsWith(".zip") ? body.Length / 8 + 1 : body.Length + 1;
        for (var at = 0; at < body.Length; at += slice)
        {
            await stream.WriteAsync(body.AsMemory(at, Math.Min(slice, body.Length - at)));
            await stream.FlushAsync();
            if (slice <= body.Length) await Task.Delay(150);
        }
    }

    private (int, string, byte[]) Data(string path) => path switch
    {
        "/offline/version.json" => (200, "application/json", Encoding.UTF8.GetBytes(
            $"{{\"version\":\"{Sha256[..12]}\",\"bytes\":{Zip.Length},\"sha256\":\"{PublishedSha256 ?? Sha256}\"}}")),
        "/offline/field-guide-site.zip" => (200, "application/zip", Zip),
        _ => (404, "text/plain", "404\n"u8.ToArray()),
    };

    private (int, string, byte[]) Page(string path)
    {
        var file = Path.GetFullPath(Path.Combine(_pages, path.TrimStart('/')));
        if (Directory.Exists(file)) file = Path.Combine(file, "index.html");
        if (!file.StartsWith(_pages + Path.DirectorySeparatorChar) || !File.Exists(file))
            return (404, "text/html; charset=utf-8", File.ReadAllBytes(Path.Combine(_pages, "404.html")));
        return (200, file.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream", File.ReadAllBytes(file));
    }
}

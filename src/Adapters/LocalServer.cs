/*
 * A small HTTP server for the offline copy. Start binds a listener to a loopback port chosen by
 * the OS, publishes the address in Base and runs Accept on a background thread. Accept hands each
 * connection to the thread pool. There, Serve reads only the request line, skips the headers and
 * maps the target through RequestLine and SitePath to a reply: the file with 200, the site's
 * 404.html or plain text with 404, or 403, 400 or 405. The accept loop ends only when accepting
 * throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FieldGuide.Core;

namespace FieldGuide.Adapters;

// Serves the unpacked offline copy of the site on 127.0.0.1, each connection on a
// pool thread. Files are only read from inside the site folder and addresses go
// through SitePath.
internal sealed class LocalServer
{
    private const int MaxHeaderLines = 100;

    private readonly string _root;
    private readonly Action<string> _log;
    private TcpListener? _listener;

    public LocalServer(string root, Action<string> log)
    {
        _root = Path.GetFullPath(root);
        _log = log;
    }

    public string? Base { get; private set; }

    public void Start()
    {
        // A second Start keeps the first port and thread.
        if (_listener != null) return;

        // Port 0 makes the OS pick a free port, which is then read back from LocalEndpoint to
        // build Base.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _listener = listener;
        Base = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        // A background thread does not keep the process alive on exit.
        Thread thread = new Thread(() => Accept(listener)) { IsBackground = true, Name = "Field Guide server" };
        thread.Start();

        _log("offline copy served at " + Base);
    }

    private void Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception failure)
            {
                _log("the offline server stopped: " + failure.Message);
                break;
            }

            // client is declared inside the loop, so each work item captures its own connection.
            ThreadPool.QueueUserWorkItem(_ => ServeSafely(client));
        }
    }

    // Clients drop a connection at any point; that must not bring the server down.
    private void ServeSafely(TcpClient client)
    {
        try
        {
            using (client)
            {
                Serve(client.GetStream());
            }
        }
        catch (Exception)
        {
            // The browser went away half way through.
        }
    }

    private void Serve(NetworkStream stream)
    {
        // A client that sends nothing releases its pool thread after five seconds, and the
        // resulting exception is swallowed in ServeSafely.
        stream.ReadTimeout = 5000;
        using StreamReader reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, 4096, leaveOpen: true);

        string? line = reader.ReadLine();
        // Header lines are read and discarded until a blank line, the end of the stream, or 100
        // lines; none of them is used.
        for (int i = 0; i < MaxHeaderLines && !string.IsNullOrEmpty(reader.ReadLine()); i++)
        {
        }

        // line is null when the client closed the connection before sending anything, and that
        // case is answered with 400 as well.
        if (!RequestLine.TryParse(line, out RequestLine request))
        {
            Reply(stream, 400, isHead: false);
            return;
        }
        if (!request.IsReadable)
        {
            Reply(stream, 405, request.IsHead);
            return;
        }

        // IsSiteFile is passed in so that SitePath can ask whether a candidate file exists inside
        // the root.
        SiteFile resolution = SitePath.Resolve(request.Target, IsSiteFile);
        if (resolution is SiteFile.Found found)
        {
            SendFile(stream, 200, FullPath(found.RelativePath), request.IsHead);
            return;
        }
        if (resolution is SiteFile.NotFound)
        {
            if (IsSiteFile("404.html"))
            {
                SendFile(stream, 404, FullPath("404.html"), request.IsHead);
                return;
            }
            Reply(stream, 404, request.IsHead);
            return;
        }
        if (resolution is SiteFile.Refused) Reply(stream, 403, request.IsHead);
    }

    private bool IsSiteFile(string relativePath)
    {
        string path = FullPath(relativePath);
        // Adding the separator keeps sibling folders out. With root C:\g\site, a path resolving to
        // C:\g\site-new\x fails the prefix, and so does the root folder itself.
        return path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(path);
    }

    private string FullPath(string relativePath)
    {
        return Path.GetFullPath(Path.Combine(_root, relativePath));
    }

    private static void SendFile(Stream stream, int status, string path, bool isHead)
    {
        using FileStream file = File.OpenRead(path);
        // Headers carry the file's length for both GET and HEAD, and a HEAD request only skips the
        // body.
        Write(stream, HttpBits.Head(status, HttpBits.ContentType(path), file.Length));
        if (!isHead) file.CopyTo(stream);
    }

    private static void Reply(Stream stream, int status, bool isHead)
    {
        // The body is the status number and a newline, for example "404\n", which is 4 bytes.
        byte[] text = Encoding.ASCII.GetBytes(status + "\n");
        Write(stream, HttpBits.Head(status, "text/plain; charset=utf-8", text.Length));
        if (!isHead) stream.Write(text, 0, text.Length);
    }

    private static void Write(Stream stream, string head)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(head);
        stream.Write(bytes, 0, bytes.Length);
    }
}

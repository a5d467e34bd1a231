/*
 * The little HTTP that the offline server speaks: reading a request line, and writing a response
 * head with its content type.
 */
namespace FieldGuide.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>"METHOD TARGET HTTP/x.y", the first line of a request.</summary>
public readonly record struct RequestLine(string Method, string Target)
{
    public bool IsHead => Method == "HEAD";

    /// <summary>Only GET and HEAD read the site; anything else is answered 405.</summary>
    public bool IsReadable => Method is "GET" or "HEAD";

    /// <summary>False for null, blank or malformed lines.</summary>
    public static bool TryParse(string? line, out RequestLine request)
    {
        request = default;
        var parts = line?.Split(' ');
        if (parts is not { Length: 3 } || parts[0] == "" || parts[1] == ""
            || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
            return false;
        request = new RequestLine(parts[0], parts[1]);
        return true;
    }
}

public static class HttpBits
{
    private static readonly Dictionary<int, string> Reasons = new()
    {
        [200] = "OK", [400] = "Bad Request", [403] = "Forbidden", [404] = "Not Found", [405] = "Method Not Allowed",
    };

    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8", [".json"] = "application/json; charset=utf-8",
        [".txt"] = "text/plain; charset=utf-8", [".svg"] = "image/svg+xml", [".png"] = "image/png",
        [".jpg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp",
        [".ico"] = "image/x-icon", [".woff2"] = "font/woff2",
    };

    /// <summary>The status line and headers, CRLF-ended, up to the blank line before the body.</summary>
    public static string Head(int status, string contentType, long length) =>
        $"HTTP/1.1 {status} {Reasons.GetValueOrDefault(status, "")}\r\n"
        + $"Content-Type: {contentType}\r\n"
        + $"Content-Length: {length.ToString(CultureInfo.InvariantCulture)}\r\n"
        + "Connection: close\r\n\r\n";

    /// <summary>By the file's extension; anything unknown is application/octet-stream.</summary>
    public static string ContentType(string path) =>
        Types.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream");
}

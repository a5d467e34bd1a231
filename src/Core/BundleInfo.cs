/*
 * The site's published offline bundle, as its version.json describes it: the version, the zip's
 * size in bytes and its SHA-256 in hex.
 */
namespace FieldGuide.Core;

using System.Text.Json;

public readonly record struct BundleInfo(string Version, long Bytes, string Sha256)
{
    /// <summary>
    /// Reads <c>{"version":"…","bytes":N,"sha256":"…"}</c>. False when a field is missing or of
    /// the wrong type, or the text is not JSON.
    /// </summary>
    public static bool TryParse(string json, out BundleInfo info)
    {
        info = default;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("bytes", out var bytes) || bytes.ValueKind != JsonValueKind.Number
                || !bytes.TryGetInt64(out var size)
                || !root.TryGetProperty("sha256", out var sha) || sha.ValueKind != JsonValueKind.String)
                return false;
            info = new BundleInfo(version.GetString()!, size, sha.GetString()!);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

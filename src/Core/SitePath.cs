/*
 * Turns a request target into a SiteFile in four steps: it strips the query and fragment, decodes,
 * splits into segments and refuses any unsafe segment. It then asks the caller's isFile test about
 * one or two candidate paths in order, and the first that passes is the answer.
 */
namespace FieldGuide.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>A request path, resolved against the offline copy.</summary>
/// <remarks>
/// This is the only place a value from the network becomes part of a path on the disk, so the
/// containment rule lives here and nowhere else. Everything found goes through <see cref="SiteFile"/>,
/// whose cases are closed: there is no way to build a successful answer that names the folder or a
/// file outside it.
/// </remarks>
public static class SitePath
{
    private static readonly char[] BadCharacters = ['\\', ':', '\0', '*', '?', '"', '<', '>', '|'];

    /// <param name="isFile">Whether a path relative to the offline copy is a file.</param>
    public static SiteFile Resolve(string target, Func<string, bool> isFile)
    {
        // The query and fragment are cut before decoding, so an encoded %3F survives into a
        // segment as '?' and is refused by BadCharacters rather than cut off.
        var clean = target.Split(['?', '#'])[0];
        if (!clean.StartsWith("/", StringComparison.Ordinal)) return new SiteFile.Refused();

        // Decoding before splitting means %2F acts as a separator and %2E%2E becomes '..', which
        // IsUnsafe then refuses.
        var parts = Uri.UnescapeDataString(clean)
            .Split('/')
            .Skip(1) // the empty name before the leading slash
            .ToList();

        if (parts.Any(IsUnsafe)) return new SiteFile.Refused();

        // A path ENDING "/" asks for a folder: its last element is "", so index.html is served.
        var wantsFolder = parts.Count == 0 || parts[^1] == "";

        // Empty segments from doubled slashes are dropped. For example, /items/iron?x=1 tries
        // items/iron and then items/iron/index.html, while / tries only index.html.
        foreach (var candidate in Candidates(parts.Where(s => s != "").ToList(), wantsFolder))
            if (isFile(candidate))
                return new SiteFile.Found(candidate);
        return new SiteFile.NotFound();
    }

    private static IEnumerable<string> Candidates(List<string> parts, bool wantsFolder)
    {
        var joined = string.Join("/", parts);
        var index = joined == "" ? "index.html" : joined + "/index.html";

        if (wantsFolder)
        {
            yield return index;
            yield break;
        }

        // When wantsFolder is false the last raw segment is non-empty, so parts is non-empty here
        // and parts[^1] cannot be out of range.
        yield return joined;

        // A path without an extension may also name a folder.
        if (Path.GetExtension(parts[^1]) == "") yield return index;
    }

    private static bool IsUnsafe(string segment) =>
        segment is "." or ".." || segment.IndexOfAny(BadCharacters) >= 0;
}

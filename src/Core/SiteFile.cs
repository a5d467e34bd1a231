/*
 * Closed result type for resolving a request path against the offline copy. It is either a found
 * file carrying its relative path, a miss, or a refusal, which callers answer with the file, 404
 * and 403.
 */
namespace FieldGuide.Core;

/// <summary>
/// The answer to "what does this request point at?" A closed set rather than one of three invalid
/// combinations: a found file without a relative path cannot be constructed.
/// </summary>
/// <remarks>
/// A file that exists <i>and</i> is unsafe is not one of the three. That is the exact combination the
/// containment check has to stop. It is not representable here.
/// </remarks>
public abstract record SiteFile
{
    /// <summary>
    /// The private constructor keeps every case nested here, so no code outside this record can add
    /// a fourth.
    /// </summary>
    private SiteFile()
    {
    }

    /// <summary>The file, at this path inside the offline copy.</summary>
    public sealed record Found(string RelativePath) : SiteFile;

    /// <summary>Nothing there. Answered 404.</summary>
    public sealed record NotFound : SiteFile;

    /// <summary>
    /// A path that reaches outside the offline copy. Answered 403, without touching the disk.
    /// </summary>
    public sealed record Refused : SiteFile;
}

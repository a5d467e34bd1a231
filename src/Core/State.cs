/*
 * Models the local guide-site copy as a closed set of state records and derives the displayed
 * values from them. WithSiteBundle reconciles a state with the published bundle's version and
 * size. The static Offline helpers pick the base address, build the bundle link and format sizes
 * and progress.
 */
namespace FieldGuide.Core;

using System;

/// <summary>
/// Whether a local site copy is available, described as data.
/// <see cref="Ready.NewerBytes"/> is what the UI offers to fetch afterwards.
/// </summary>
public abstract record OfflineState
{
    /// <summary>
    /// The private constructor is reachable only from the nested records, so no type outside
    /// OfflineState can add a case.
    /// </summary>
    private OfflineState()
    {
    }

    /// <summary>True when some copy can be served right now.</summary>
    public bool HasCopy => this is Ready or Failed { KeptCopy: true } or Downloading { KeptCopy: true };

    /// <summary>
    /// Brings the state in line with the site's published bundle: a missing
    /// copy takes its size, a ready copy records the size of a newer publish.
    /// </summary>
    public OfflineState WithSiteBundle(BundleInfo site) => this switch
    {
        Missing => new Missing(site.Bytes),
        Ready ready => ready with { NewerBytes = ready.Version == site.Version ? 0 : site.Bytes },
        _ => this,
    };

    /// <summary>
    /// Bytes is the download size shown for the published bundle, and WithSiteBundle overwrites it
    /// with that bundle's size.
    /// </summary>
    public sealed record Missing(long Bytes) : OfflineState;

    /// <summary>
    /// Percent comes from Offline.Percent, which gives, for example, 999 of 1000 bytes → 99, and
    /// stays at 99 even when complete. KeptCopy keeps HasCopy true while an older copy is still
    /// served.
    /// </summary>
    public sealed record Downloading(int Percent, bool KeptCopy) : OfflineState;

    /// <summary>A complete copy of the published site.</summary>
    /// <param name="NewerBytes">
    /// Size of a publish this copy does not yet carry, or 0 when it is current.
    /// </param>
    public sealed record Ready(string Version, long NewerBytes) : OfflineState;

    /// <summary>
    /// A download that did not produce a copy. When an older copy
    /// remains it is still served; <see cref="KeptCopy"/> records which.
    /// </summary>
    public sealed record Failed(string Reason, bool KeptCopy) : OfflineState;
}

/// <summary>Pure decisions about source selection and what the UI shows.</summary>
public static class Offline
{
    /// <summary>The base a request should target. Without an explicit source
    /// the local copy is preferred and the online base is the fallback.</summary>
    public static string? BaseFor(SiteSource source, string? localBase, string onlineBase) => source switch
    {
        SiteSource.Online => onlineBase,
        SiteSource.Offline => localBase,
        _ => localBase ?? onlineBase,
    };

    /// <summary>
    /// The site's copy of its own bundle. The content-hash query ties the
    /// address to exactly that bundle's contents.
    /// </summary>
    public static string BundleAddress(string siteBase, BundleInfo bundle) =>
        $"{siteBase}/offline/field-guide-site.zip?v={bundle.Sha256}";

    /// <summary>
    /// Rounds to whole decimal megabytes with a floor of 1, so 300,000 bytes shows "1 MB".
    /// Math.Round rounds halves to even, so 2,500,000 bytes shows "2 MB". The invariant culture
    /// keeps the digits the same in every locale.
    /// </summary>
    public static string Megabytes(long bytes) =>
        $"{Math.Max(1L, (long)Math.Round(bytes / 1e6)).ToString(System.Globalization.CultureInfo.InvariantCulture)} MB";

    /// <summary>Whole‑percent progress, capped below 100.</summary>
    public static int Percent(long done, long total) =>
        total <= 0 ? 0 : (int)Math.Clamp(done * 100 / total, 0, 99);
}

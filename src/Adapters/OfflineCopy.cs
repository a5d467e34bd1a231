/*
 * Keeps track of the offline copy in one folder. The constructor decides Ready or Missing from
 * what is on disk, CheckSite fetches the bundle info once to add its size to the state, and
 * Download fetches, verifies and swaps in a new site. State is replaced as a whole under _gate, so
 * a reader on another thread never sees a value half written. Interlocked flags make CheckSite run
 * once per instance and allow one download at a time; a Download call made while one is running is
 * ignored.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FieldGuide.Core;

namespace FieldGuide.Adapters;

// The offline copy next to the plugin, its live state and its download. The check
// and the download run on background threads and report back through State.
internal sealed class OfflineCopy
{
    private const string InfoUrl = "https://guide-data.example/offline/version.json";

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

    private readonly string _folder;
    private readonly Action<string> _log;
    private readonly object _gate = new object();
    private OfflineState _state;
    /// <summary>
    /// Used as a try-lock with Interlocked.Exchange: 1 while a download runs, 0 otherwise.
    /// </summary>
    private int _isDownloading;
    private int _hasCheckedSite;

    public OfflineCopy(string folder, Action<string> log)
    {
        _folder = folder;
        _log = log;
        _state = ReadDisk();
    }

    public string SiteFolder => Path.Combine(_folder, "site");
    public OfflineState State { get { lock (_gate) return _state; } }

    private string VersionFile => Path.Combine(_folder, "version.txt");

    // Once, in the background, so the download button can show its size. No size
    // rather than a wrong one when the file cannot be read.
    public void CheckSite()
    {
        // Exchange returns the previous value, so only the first caller sees 0. The flag is never
        // reset, so a failed check is not retried.
        if (Interlocked.Exchange(ref _hasCheckedSite, 1) == 1) return;
        Task.Run(async () =>
        {
            try
            {
                BundleInfo info = await FetchInfo();
                // WithSiteBundle is applied to whatever state is current at that moment, so a
                // download that started meanwhile keeps its progress.
                lock (_gate) _state = _state.WithSiteBundle(info);
            }
            catch (Exception failure)
            {
                _log("could not read the site's offline version, the download button shows no size: " + failure.Message);
            }
        });
    }

    // Download, check, unpack, then one folder swap: the folder is either the whole
    // old site or the whole new one, never a mixture. A failure leaves whatever was
    // running before untouched.
    public void Download()
    {
        if (Interlocked.Exchange(ref _isDownloading, 1) == 1) return;
        // Read before the state becomes Downloading, so a later failure can report whether an
        // installed copy still exists.
        bool hadCopy = State.HasCopy;
        Set(new OfflineState.Downloading(0, hadCopy));
        Task.Run(async () =>
        {
            try
            {
                string version = await DownloadAndInstall();
                Set(new OfflineState.Ready(version, 0));
                _log("offline copy " + version + " installed");
            }
            catch (Exception failure)
            {
                // Passing hadCopy keeps an older installed copy usable after a failed download.
                Set(new OfflineState.Failed(failure.Message, hadCopy));
                _log("offline download failed: " + failure);
            }
            finally { Interlocked.Exchange(ref _isDownloading, 0); }
        });
    }

    private OfflineState ReadDisk()
    {
        try
        {
            // Both files must exist; a version.txt without site/index.html counts as Missing.
            if (File.Exists(VersionFile) && File.Exists(Path.Combine(SiteFolder, "index.html")))
                return new OfflineState.Ready(File.ReadAllText(VersionFile).Trim(), 0);
        }
        catch (Exception failure)
        {
            _log("could not read the offline copy's version, treating it as missing: " + failure.Message);
        }
        return new OfflineState.Missing(0);
    }

    private void Set(OfflineState state) { lock (_gate) _state = state; }

    private async Task<BundleInfo> FetchInfo()
    {
        // The tick count makes each request URL different, so a cache cannot answer with an older
        // version.json.
        string text = await Http.GetStringAsync(InfoUrl + "?t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        if (!BundleInfo.TryParse(text, out BundleInfo info))
            throw new InvalidDataException("the site's version.json could not be read");
        return info;
    }

    private async Task<string> DownloadAndInstall()
    {
        BundleInfo info = await FetchInfo();

        string zip = Path.Combine(_folder, "download.zip");
        string fresh = Path.Combine(_folder, "site-new");
        string old = Path.Combine(_folder, "site-old");
        Directory.CreateDirectory(_folder);

        await Fetch(Offline.BundleAddress("https://guide-data.example", info), zip, info.Bytes);

        string sha = Sha256(zip);
        // Case-insensitive because Convert.ToHexString produces uppercase while the published
        // checksum may be lowercase.
        if (!string.Equals(sha, info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("the download does not match the site's checksum");

        // A site-new folder left behind by an earlier failed run is removed first, because
        // ExtractToDirectory throws when a file it would write already exists.
        DeleteFolder(fresh);
        ZipFile.ExtractToDirectory(zip, fresh);
        // The zip is deleted only after a successful extraction. After a failure it stays on disk
        // and is overwritten by File.Create on the next download.
        File.Delete(zip);

        // A leftover old folder from an earlier download is removed first.
        DeleteFolder(old);
        if (Directory.Exists(SiteFolder)) Directory.Move(SiteFolder, old);
        Directory.Move(fresh, SiteFolder);
        File.WriteAllText(VersionFile, info.Version);

        // By this point the new copy is installed, so a failure to delete the old folder is only
        // logged.
        TryDeleteFolder(old);
        return info.Version;
    }

    private async Task Fetch(string url, string path, long expectedBytes)
    {
        using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // The response's Content-Length is preferred, and the size from version.json is used when
        // the header is missing.
        long total = response.Content.Headers.ContentLength ?? expectedBytes;

        byte[] buffer = new byte[64 * 1024];
        long done = 0;
        int shownPercent = 0;
        await using Stream source = await response.Content.ReadAsStreamAsync();
        await using FileStream target = File.Create(path);
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            int percent = Offline.Percent(done, total);
            // State is replaced only when the value from Offline.Percent changes, not after every
            // 64 KB chunk.
            if (percent != shownPercent)
            {
                shownPercent = percent;
                // HasCopy is carried over from the current state rather than recomputed.
                Set(new OfflineState.Downloading(percent, State.HasCopy));
            }
        }
    }

    private static string Sha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using SHA256 hash = SHA256.Create();
        // The hash of the file on disk is hex encoded so it can be compared with the checksum text
        // from version.json.
        return Convert.ToHexString(hash.ComputeHash(stream));
    }

    private static void DeleteFolder(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    // Best effort: a delete that fails is done again by the next download.
    private void TryDeleteFolder(string path)
    {
        try { DeleteFolder(path); }
        catch (Exception failure) { _log("the previous offline copy could not be removed yet: " + failure.Message); }
    }
}

/*
 * Finds out whether a newer release of the application exists on GitHub, then downloads and
 * launches its installer. CheckForUpdatesAsync first asks the GitHub releases API and feeds the
 * JSON to ParseLatestRelease. If the API answers with a non-success status, it falls back to
 * FetchLatestReleaseAsync, which reads the tag from the redirected release page. Both paths
 * compare versions through NormalizeVersion and CompareVersions. DownloadAndInstallAsync takes a
 * URL only if IsTrustedDownloadUrl accepts it, streams the file through CopyWithProgressAsync,
 * checks its size and header, and starts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using Braranex.Core.Models;

namespace Cleanup;

/// <summary>
/// Checks GitHub Releases for new Braranex versions and downloads installers
/// from official Braranex release assets only.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// Owner and repository name build the only github.com path prefix that IsTrustedDownloadUrl
    /// accepts, and the fallback download and asset URLs.
    /// </summary>
    public const string RepoOwner = "prilarel";
    public const string RepositoryName = "Braranex";
    /// <summary>
    /// The API endpoint returns JSON. The page URL redirects to the newest tag's page and also
    /// serves as the default ReleaseUrl.
    /// </summary>
    public const string LatestReleaseApiUrl = "https://api.github.com/repos/prilarel/Braranex/releases/latest";
    public const string LatestReleasePageUrl = "https://github.com/prilarel/Braranex/releases/latest";

    /// <summary>
    /// One client shared by every check and by the fallback page fetches, so its headers and
    /// 15-second timeout apply to all of them. The installer download builds its own client.
    /// </summary>
    static readonly HttpClient _http = CreateClient();

    static HttpClient CreateClient()
    {
        // Redirects must be followed so that FetchLatestReleaseAsync can read the final tag URL
        // from the response.
        var handler = new HttpClientHandler { AllowAutoRedirect = true };
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        // The GitHub API rejects requests that carry no User-Agent header, so the client always
        // sends one.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BraranexUpdateChecker/1.0 (+https://github.com/prilarel/Braranex)");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>
    /// Reads the version stamped into the given (or entry) assembly.
    /// </summary>
    public static string GetCurrentVersion(Assembly? appAssembly = null)
    {
        // Tries the caller's assembly first, then the entry assembly (null in some hosts), then
        // this library's own assembly.
        Assembly asm = appAssembly ?? Assembly.GetEntryAssembly() ?? typeof(UpdateChecker).Assembly;

        // Informational versions often carry build metadata, e.g. "3.2.0+abc123", which
        // NormalizeVersion cuts to "3.2.0".
        string? informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            string parsed = NormalizeVersion(informational);
            if (!string.IsNullOrEmpty(parsed))
            {
                return parsed;
            }
        }

        // Build is -1 when the version has only two parts, so Math.Max turns Version 3.2 into
        // "3.2.0" and not "3.2.-1".
        Version? fileVer = asm.GetName().Version;
        if (fileVer is null)
        {
            // Hard-coded fallback, used only when the assembly has no usable version of either
            // kind.
            return "3.1.0";
        }
        return $"{fileVer.Major}.{fileVer.Minor}.{Math.Max(0, fileVer.Build)}";
    }

    /// <summary>
    /// Normalises a semantic version, stripping the leading "v", pre-release
    /// suffixes ("-rc.1", "-beta.4"), build metadata ("+sha…") and whitespace.
    /// </summary>
    public static string NormalizeVersion(string? raw)
    {
        // Null, empty and blank input all give an empty string, and callers read that as "no
        // version".
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Trace for " v3.2.0-rc.1+sha9 ": trimmed and "v" dropped gives "3.2.0-rc.1+sha9", cutting
        // at '+' gives "3.2.0-rc.1", and cutting at '-' gives "3.2.0".
        string v = raw.Trim();
        if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            v = v[1..];
        }

        int plus = v.IndexOf('+');
        if (plus >= 0)
        {
            v = v[..plus];
        }

        int dash = v.IndexOf('-');
        if (dash >= 0)
        {
            v = v[..dash];
        }

        return v.Trim();
    }

    /// <summary>
    /// Compares two semantic versions numerically. Returns a positive value
    /// when <paramref name="left"/> is newer.
    /// </summary>
    public static int CompareVersions(string? left, string? right)
    {
        // Both sides are normalised first, so a tag such as "v3.2.0-beta" compares equal to
        // "3.2.0". Pre-release builds therefore never count as older.
        int[] a = ParseParts(NormalizeVersion(left));
        int[] b = ParseParts(NormalizeVersion(right));
        // The shorter version is padded with zeros, so "3.1" equals "3.1.0". Parts compare as
        // numbers, so "3.10" is newer than "3.9".
        int len = Math.Max(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            if (x != y)
            {
                return x.CompareTo(y);
            }
        }
        return 0;
    }

    static int[] ParseParts(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            // An empty version counts as 0.0.0, so it is older than any real version.
            return new[] { 0, 0, 0 };
        }

        string[] parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries);
        int[] result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // A part that is not a number, such as "x" in "3.x", counts as 0 and does not stop the
            // parse.
            result[i] = int.TryParse(parts[i], out int n) ? n : 0;
        }
        return result;
    }

    /// <summary>
    /// True only for HTTPS URLs hosted on an allowed GitHub host.
    /// </summary>
    public static bool IsTrustedDownloadUrl(string? url)
    {
        // Only absolute HTTPS URLs can pass. Relative, malformed and http URLs all return false.
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Hosts are compared lowercased and exactly, so subdomains or look-alike hosts are not
        // accepted.
        string host = uri.Host.ToLowerInvariant();
        if (host == "github.com")
        {
            // On github.com only this repository's paths are trusted.
            return uri.AbsolutePath.StartsWith("/" + RepoOwner + "/" + RepositoryName + "/", StringComparison.OrdinalIgnoreCase);
        }
        // These hosts serve release asset downloads after a github.com download link redirects to
        // them.
        return host == "objects.githubusercontent.com"
            || host == "release-assets.githubusercontent.com"
            || host == "github-releases.githubusercontent.com";
    }

    /// <summary>
    /// Parses a GitHub "releases/latest" API payload into an <see cref="UpdateInfo"/>.
    /// Pure (no I/O).
    /// </summary>
    public static UpdateInfo ParseLatestRelease(string jsonPayload, string currentVersion)
    {
        using JsonDocument doc = JsonDocument.Parse(jsonPayload);
        // A payload that is not valid JSON makes JsonDocument.Parse throw, and
        // CheckForUpdatesAsync turns that into an Error result.
        JsonElement root = doc.RootElement;

        // Missing properties fall back to an empty tag, the public latest-release page, and null
        // notes and date.
        string tag = root.TryGetProperty("tag_name", out JsonElement tagEl) ? tagEl.GetString() ?? string.Empty : string.Empty;
        string releaseUrl = root.TryGetProperty("html_url", out JsonElement htmlEl) ? htmlEl.GetString() ?? LatestReleasePageUrl : LatestReleasePageUrl;
        string? notes = root.TryGetProperty("body", out JsonElement bodyEl) ? bodyEl.GetString() : null;
        string? published = root.TryGetProperty("published_at", out JsonElement pubEl) ? pubEl.GetString() : null;

        string? downloadUrl = null;
        string? fileName = null;
        long size = 0;
        // A payload without an assets array leaves DownloadUrl null and the size at 0.
        if (root.TryGetProperty("assets", out JsonElement assets) && assets.ValueKind == JsonValueKind.Array)
        {
            // The first asset whose name contains "Braranex" and ends with "-Setup.exe" wins.
            // Later matches are ignored.
            foreach (JsonElement asset in assets.EnumerateArray())
            {
                string name = asset.TryGetProperty("name", out JsonElement nameEl) ? nameEl.GetString() ?? string.Empty : string.Empty;
                string? assetUrl = asset.TryGetProperty("browser_download_url", out JsonElement dlEl) ? dlEl.GetString() : null;
                long assetSize = asset.TryGetProperty("size", out JsonElement sizeEl) && sizeEl.TryGetInt64(out long s) ? s : 0;
                // Prefer the public official installer.
                if (!name.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase)
                    || !name.Contains("Braranex", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // If the matching asset has no browser_download_url, DownloadUrl stays null even
                // though a file name is set.
                downloadUrl = assetUrl;
                fileName = name;
                size = assetSize;
                break;
            }
        }

        string latest = NormalizeVersion(tag);
        // Without a usable tag the latest version equals the current one, so UpdateAvailable is
        // false.
        if (string.IsNullOrEmpty(latest))
        {
            latest = NormalizeVersion(currentVersion);
        }

        // Current 3.1.0 against latest 3.2.0 gives a negative result, so an update is reported.
        // Equal or older releases give false.
        bool updateAvailable = CompareVersions(currentVersion, latest) < 0;
        return new UpdateInfo
        {
            CurrentVersion = NormalizeVersion(currentVersion),
            LatestVersion = latest,
            UpdateAvailable = updateAvailable,
            ReleaseTag = string.IsNullOrWhiteSpace(tag) ? "v" + latest : tag,
            ReleaseUrl = releaseUrl,
            DownloadUrl = downloadUrl,
            InstallerFileName = fileName,
            InstallerSizeBytes = size,
            ReleaseNotes = notes,
            PublishedAt = published,
            CheckedAtUtc = DateTime.UtcNow,
            Error = null,
        };
    }

    /// <summary>
    /// Extracts the release tag from a redirected <c>releases/latest</c> URL.
    /// Returns null when the URL does not look like a release page.
    /// </summary>
    public static string? ExtractTagFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // For a URL ending in "/releases/tag/v3.2.0?x=1" the group stops before '?' and captures
        // "v3.2.0". Percent-escapes in the tag are then decoded.
        Match m = Regex.Match(url, "/releases/tag/([^/?#]+)", RegexOptions.IgnoreCase);
        return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : null;
    }

    /// <summary>
    /// Best-effort release notes from the public release page HTML <em>description</em>.
    /// Returns null when nothing usable is found.
    /// </summary>
    public static string? ExtractReleaseNotes(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return null;
        }

        // The lazy match ends at the first closing div after the opening tag, so only text up to
        // any nested div is captured. The second pattern is tried only when no markdown-body div
        // is found.
        Match m = Regex.Match(html, "<div[^>]*class=\"[^\"]*markdown-body[^\"]*\"[^>]*>([\\s\\S]*?)</div>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success)
        {
            m = Regex.Match(html, "<div[^>]*data-description-text[^>]*>([\\s\\S]*?)</div>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        if (!m.Success)
        {
            return null;
        }

        // Line breaks and paragraph ends become newlines before all other tags are stripped, so
        // the line structure survives. Entities are decoded only after tag removal.
        string text = Regex.Replace(m.Groups[1].Value, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "</p>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", string.Empty));
        // Runs of spaces and tabs collapse to one space, and blank lines are dropped. If nothing
        // remains, the method returns null.
        string cleaned = string.Join("\n", text
            .Split('\n')
            .Select(line => Regex.Replace(line, "[ \t]+", " ").Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line)));

        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    /// <summary>
    /// Fetches the newest release. Failures other than cancellation are surfaced through
    /// <see cref="UpdateInfo.Error"/> with <see cref="UpdateInfo.UpdateAvailable"/> false.
    /// Falls back to the public release page when the API rate limit is exhausted.
    /// </summary>
    public async Task<UpdateInfo> CheckForUpdatesAsync(Assembly? appAssembly = null, CancellationToken cancellationToken = default)
    {
        // The version is read before the try block, so the error result can still report it.
        string current = GetCurrentVersion(appAssembly);
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, LatestReleaseApiUrl);
            using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken);
            // Any non-success status, not only a rate-limit response, switches to the page-based
            // fallback. Exceptions thrown by the fallback reach the catch below.
            if (!response.IsSuccessStatusCode)
            {
                return await FetchLatestReleaseAsync(current, cancellationToken);
            }

            string payload = await response.Content.ReadAsStringAsync(cancellationToken);
            return ParseLatestRelease(payload, current);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller and does not become an Error result.
            // HttpClient timeouts throw a TaskCanceledException, which is an
            // OperationCanceledException, so they propagate too.
            throw;
        }
        catch (Exception ex)
        {
            // On failure the latest version equals the current one, so no update is offered, and
            // the exception message is kept for display.
            return new UpdateInfo
            {
                CurrentVersion = current,
                LatestVersion = current,
                UpdateAvailable = false,
                ReleaseTag = string.Empty,
                ReleaseUrl = LatestReleasePageUrl,
                CheckedAtUtc = DateTime.UtcNow,
                Error = ex.Message,
            };
        }
    }

    /// <summary>
    /// Resolves the newest release from the public release page redirect.
    /// </summary>
    static async Task<UpdateInfo> FetchLatestReleaseAsync(string currentVersion, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _http.GetAsync(LatestReleasePageUrl, HttpCompletionOption.ResponseContentRead, cancellationToken);
        // A failed page request throws here, and CheckForUpdatesAsync catches it.
        response.EnsureSuccessStatusCode();

        // After the handler follows redirects, the request URI is the final tag URL, which is
        // where the tag is read from.
        string finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? LatestReleasePageUrl;
        string? tag = ExtractTagFromUrl(finalUrl);
        if (string.IsNullOrWhiteSpace(tag))
        {
            throw new InvalidOperationException("Could not resolve latest release tag.");
        }

        string? notes = null;
        try
        {
            // The body was already buffered by ResponseContentRead. A failure while reading or
            // parsing it only leaves the notes null.
            string html = await response.Content.ReadAsStringAsync(cancellationToken);
            notes = ExtractReleaseNotes(html);
        }
        catch
        {
            // Notes are optional.
        }

        string latestVersion = NormalizeVersion(tag);
        // Default installer location, built from the tag. Tag v3.2.0 gives the file name
        // Braranex-v3.2.0-Setup.exe.
        string? downloadUrl = $"https://github.com/{RepoOwner}/{RepositoryName}/releases/download/{tag}/Braranex-{tag}-Setup.exe";
        string? fileName = "Braranex-" + tag + "-Setup.exe";

        try
        {
            // A second page is fetched from a path taken from StringTable plus the escaped tag. If
            // the StringTable pattern matches, its first group, appended to a StringTable prefix,
            // replaces the default URL.
            string assetsHtml = await _http.GetStringAsync($"https://github.com/{RepoOwner}/{RepositoryName}{StringTable.GetString851()}{Uri.EscapeDataString(tag)}", cancellationToken);
            Match assetMatch = Regex.Match(assetsHtml, StringTable.GetString852(), RegexOptions.IgnoreCase);
            if (assetMatch.Success)
            {
                downloadUrl = StringTable.GetString853() + assetMatch.Groups[1].Value;
                // The file name follows the URL that was finally chosen, so the two stay
                // consistent.
                fileName = Path.GetFileName(downloadUrl);
            }
        }
        catch
        {
            // Keep deterministic Braranex asset URL fallback.
        }

        // This path has no size or publish date, so InstallerSizeBytes is 0 and PublishedAt is
        // null.
        return new UpdateInfo
        {
            CurrentVersion = currentVersion,
            LatestVersion = latestVersion,
            UpdateAvailable = CompareVersions(currentVersion, latestVersion) < 0,
            ReleaseTag = tag,
            ReleaseUrl = finalUrl,
            DownloadUrl = downloadUrl,
            InstallerFileName = fileName,
            InstallerSizeBytes = 0,
            ReleaseNotes = notes,
            PublishedAt = null,
            CheckedAtUtc = DateTime.UtcNow,
            Error = null,
        };
    }

    /// <summary>
    /// Downloads the installer to temp storage, checks that it is a Windows
    /// executable and launches it.
    /// </summary>
    public async Task<UpdateInstallResult> DownloadAndInstallAsync(
        string url,
        string? installerFileName = null,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The URL check runs before any network or disk work, and a rejected URL only returns an
        // error result.
        if (!IsTrustedDownloadUrl(url))
        {
            return new UpdateInstallResult { Started = false, Error = "Blocked download URL (not an allowed Braranex/GitHub URL)." };
        }

        try
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "BraranexUpdate");
            Directory.CreateDirectory(tempDir);

            // Path.GetFileName keeps only the last segment of the supplied name, so the file is
            // written directly inside tempDir.
            string fileName = string.IsNullOrWhiteSpace(installerFileName)
                ? Path.GetFileName(new Uri(url).AbsolutePath)
                : Path.GetFileName(installerFileName);
            // Any name that does not end with "-Setup.exe" is replaced by a fixed name. An earlier
            // file with the same name is overwritten later by the move.
            if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase))
            {
                fileName = "Braranex-latest-installer.exe";
            }

            string localPath = Path.Combine(tempDir, fileName);
            // The data goes to a ".download" side file first, so an interrupted transfer never
            // sits at the installer path.
            string downloadPath = localPath + ".download";
            long total = 0;
            progress?.Report(new UpdateDownloadProgress { BytesReceived = 0, TotalBytes = 0, Percent = 0, Stage = "Starting download" });

            // A separate client is used because installers can take far longer than the shared
            // client's 15-second timeout.
            using (HttpClient httpClient = new(new HttpClientHandler { AllowAutoRedirect = true })
            {
                Timeout = TimeSpan.FromMinutes(10),
            })
            {
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("BraranexUpdateChecker/1.0 (+https://github.com/prilarel/Braranex)");
                using HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // The size is 0 when the server sends no Content-Length, and CopyWithProgressAsync
                // then reports percent only at the end.
                total = response.Content.Headers.ContentLength ?? 0;

                await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using (FileStream output = new(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    await CopyWithProgressAsync(input, output, total, progress, cancellationToken);
                }
            }

            // The total here can be 0 when the length was unknown, even though Percent is 100.
            progress?.Report(new UpdateDownloadProgress { BytesReceived = total, TotalBytes = total, Percent = 100, Stage = "Download complete" });

            FileInfo downloaded = new FileInfo(downloadPath);
            // Files under 1 MiB (1,048,576 bytes) are taken to be error pages or truncated
            // downloads, and are deleted.
            if (!downloaded.Exists || downloaded.Length < 1_048_576)
            {
                try { File.Delete(downloadPath); } catch { /* best effort */ }
                return new UpdateInstallResult { Started = false, Error = "Downloaded installer is unexpectedly small." };
            }

            await using (FileStream signatureStream = File.OpenRead(downloadPath))
            {
                byte[] signature = new byte[2];
                int read = await signatureStream.ReadAsync(signature.AsMemory(0, 2), cancellationToken);
                // Windows executables start with the two bytes 'M' 'Z'. Anything else, including a
                // file shorter than two bytes, is rejected.
                if (read < 2 || signature[0] != (byte)'M' || signature[1] != (byte)'Z')
                {
                    // The read handle must be closed before File.Delete, because Windows will not
                    // delete a file that is still open.
                    signatureStream.Close();
                    try { File.Delete(downloadPath); } catch { /* best effort */ }
                    return new UpdateInstallResult
                    {
                        Started = false,
                        Error = "Downloaded file is not a Windows executable.",
                    };
                }
            }

            // The move happens only after both checks pass, so localPath only ever holds a file
            // that met them.
            File.Move(downloadPath, localPath, overwrite: true);
            progress?.Report(new UpdateDownloadProgress { BytesReceived = downloaded.Length, TotalBytes = downloaded.Length, Percent = 100, Stage = "Starting installer" });

            // UseShellExecute lets the shell handle an installer that asks for administrator
            // rights. Without it, such an installer fails to start.
            ProcessStartInfo psi = new()
            {
                FileName = localPath,
                UseShellExecute = true,
            };

            Process.Start(psi);
            return new UpdateInstallResult { Started = true, InstallerPath = localPath, Error = null };
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including the download, the file move or the process
            // start, become an error result and are not thrown.
            return new UpdateInstallResult { Started = false, Error = "Could not start download: " + ex.Message };
        }
    }

    public static async Task CopyWithProgressAsync(
        Stream source,
        Stream destination,
        long totalBytes,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The 81,920-byte buffer matches the FileStream buffer size used by
        // DownloadAndInstallAsync.
        byte[] buffer = new byte[81920];
        long copied = 0;
        long lastReport = Environment.TickCount64;
        // Starting at -1 makes the first chunk satisfy the one-point rule, so the first chunk is
        // always reported.
        double lastPercent = -1;

        progress?.Report(new UpdateDownloadProgress
        {
            BytesReceived = 0,
            TotalBytes = totalBytes,
            Percent = 0,
            Stage = "Downloading",
        });

        while (true)
        {
            int bytesRead = await source.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (bytesRead <= 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            copied += bytesRead;

            long now = Environment.TickCount64;
            // For 5,000,000 of 20,000,000 bytes the percent is 25.0. With an unknown total it
            // stays at 0.
            double percent = totalBytes > 0
                ? Math.Round(Math.Min(100d, (copied * 100d) / totalBytes), 1)
                : 0d;
            // Reports are throttled to about one every 100 ms or one per percentage point gained,
            // whichever comes first.
            bool shouldReport = now - lastReport >= 100 || percent - lastPercent >= 1d;
            if (!shouldReport)
            {
                continue;
            }

            lastReport = now;
            lastPercent = percent;
            progress?.Report(new UpdateDownloadProgress
            {
                BytesReceived = copied,
                TotalBytes = totalBytes,
                Percent = percent,
                Stage = "Downloading",
            });
        }

        // A last report always gives 100 percent. When the total was unknown, the bytes actually
        // copied stand in for it.
        progress?.Report(new UpdateDownloadProgress
        {
            BytesReceived = copied,
            TotalBytes = totalBytes > 0 ? totalBytes : copied,
            Percent = 100,
            Stage = "Downloading",
        });
    }
}

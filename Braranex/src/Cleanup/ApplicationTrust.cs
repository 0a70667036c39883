/*
 * Finds the executable that belongs to an installed application and reports its SHA-256 and
 * whether its embedded signing certificate builds into a valid X509 chain. GetTrustInfo uses an
 * explicit path when one is given, otherwise ResolveExecutablePath. It returns a BinaryTrustInfo
 * instead of throwing, with a status of Unknown, MissingBinary, Unsigned or VerifiedSigned.
 */
using App.Strings;
using Braranex.Core.Models;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cleanup;

public static class ApplicationTrust
{
    public static BinaryTrustInfo GetTrustInfo(InstalledApp app, string? executablePathOverride = null)
    {
        var path = executablePathOverride ?? ResolveExecutablePath(app);
        if (string.IsNullOrWhiteSpace(path))
        {
            return new BinaryTrustInfo(app.Id, app.DisplayName, null, BinaryTrustStatus.Unknown, null, null, null, StringTable.GetString217());
        }
        if (!File.Exists(path))
        {
            return new BinaryTrustInfo(app.Id, app.DisplayName, path, BinaryTrustStatus.MissingBinary, null, null, null, StringTable.GetString218());
        }
        // A hashing failure leaves sha256 null but does not stop the signature check, so a report
        // can show VerifiedSigned with no hash.
        string? sha256 = null;
        try
        {
            using var stream = File.OpenRead(path);
            sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            sha256 = null;
        }
        try
        {
            // CreateFromSignedFile throws for a file with no embedded signature, and the catch
            // below reports that case as Unsigned with whatever hash was computed.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            using var chain = new X509Chain();
            if (!chain.Build(certificate))
            {
                // An embedded certificate that is self-signed, expired, revoked or untrusted is not a verified signature.
                return new BinaryTrustInfo(app.Id, app.DisplayName, path, BinaryTrustStatus.Unsigned, null, null, sha256, StringTable.GetString220());
            }
            // The subject's simple name is preferred, with the full subject distinguished name
            // used when that is blank.
            var subject = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            if (string.IsNullOrWhiteSpace(subject))
            {
                subject = certificate.Subject;
            }
            return new BinaryTrustInfo(app.Id, app.DisplayName, path, BinaryTrustStatus.VerifiedSigned, subject, certificate.Thumbprint, sha256, StringTable.GetString219());
        }
        catch
        {
            return new BinaryTrustInfo(app.Id, app.DisplayName, path, BinaryTrustStatus.Unsigned, null, null, sha256, StringTable.GetString220());
        }
    }

    /// <summary>
    /// Tries three sources in order: the display icon path if it ends with StringTable.GetString24;
    /// then a top-level install-folder file matching StringTable.GetString221 whose name contains
    /// neither GetString881 nor GetString463; then the uninstall string's path unless it ends with
    /// GetString222. If none qualifies, the icon path is returned as-is, which may be null or a
    /// non-matching path.
    /// </summary>
    public static string? ResolveExecutablePath(InstalledApp app)
    {
        var iconPath = SystemHygieneService.ExtractExecutablePath(app.DisplayIcon);
        if (!string.IsNullOrWhiteSpace(iconPath) && iconPath.EndsWith(StringTable.GetString24(), StringComparison.OrdinalIgnoreCase))
        {
            return iconPath;
        }
        if (!string.IsNullOrWhiteSpace(app.InstallLocation) && Directory.Exists(app.InstallLocation))
        {
            // Errors while listing the folder, such as denied access, are swallowed, so resolution
            // falls through to the uninstall string.
            try
            {
                var candidates = Directory.EnumerateFiles(app.InstallLocation, StringTable.GetString221(), SearchOption.TopDirectoryOnly).Where(file =>
                {
                    var fileName = Path.GetFileName(file);
                    return !fileName.Contains(StringTable.GetString881(), StringComparison.OrdinalIgnoreCase) && !fileName.Contains(StringTable.GetString463(), StringComparison.OrdinalIgnoreCase);
                }).ToList();
                if (candidates.Count > 0)
                {
                    // Prefers a candidate whose name contains the first word of the display name.
                    // For example, "Foo Editor" picks a file named FooEditor over Setup; otherwise
                    // the first enumerated candidate is used.
                    return candidates.FirstOrDefault(file => Path.GetFileNameWithoutExtension(file).Contains(app.DisplayName.Split(' ')[0], StringComparison.OrdinalIgnoreCase)) ?? candidates[0];
                }
            }
            catch { }
        }
        var uninstallPath = SystemHygieneService.ExtractExecutablePath(app.UninstallString);
        if (!string.IsNullOrWhiteSpace(uninstallPath) && !uninstallPath.EndsWith(StringTable.GetString222(), StringComparison.OrdinalIgnoreCase))
        {
            return uninstallPath;
        }
        return iconPath;
    }
}

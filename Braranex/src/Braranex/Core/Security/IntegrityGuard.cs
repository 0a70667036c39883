using App.Strings;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Braranex.Core.Security;

public static class IntegrityGuard
{
    public const string CreatorName = "Jordan Vale";
    public const string CopyrightNotice = "Copyright © 2026 Jordan Vale. All rights reserved.";
    public const string SignatureTokenValue = "<SIGNATURE_TOKEN>";
    public const string ProductGuid = "5C1D89A4-32B8-4FE3-8892-A7F7C2B4B219";
    public const string ExpectedSignatureHash = "e8f92328119eb4c6";

    /// <summary>
    /// Hashes the UTF-8 bytes of StringTable.GetString223 with SHA-256 and returns the 32-byte
    /// digest as 64 uppercase hex characters, so every call yields the same value.
    /// </summary>
    public static string ComputeSignatureHash()
    {
        var fingerprint = StringTable.GetString223();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// An 8-byte token becomes 16 lowercase hex characters. An assembly that is not strong-named
    /// has no token and gives an empty string, which then fails the comparison in
    /// ValidateAssemblyAttributionAndKey.
    /// </summary>
    public static string GetPublicKeyTokenHex(Assembly assembly)
    {
        var token = assembly.GetName().GetPublicKeyToken();
        if (token is null || token.Length == 0)
        {
            return string.Empty;
        }
        return Convert.ToHexString(token).ToLowerInvariant();
    }

    /// <summary>
    /// With no argument, the target is the entry assembly only when its simple name starts with
    /// StringTable.GetString200, ignoring case. Otherwise only the core assembly is checked, and
    /// targetValid stays true.
    /// </summary>
    public static IntegrityReport VerifyIntegrity(Assembly? appAssembly = null)
    {
        var coreAssembly = typeof(IntegrityGuard).Assembly;
        var coreValid = ValidateAssemblyAttributionAndKey(coreAssembly, out var coreProduct, out var coreFailure);
        var targetAssembly = appAssembly ??
            (Assembly.GetEntryAssembly() is { } entry &&
            (entry.GetName().Name?.StartsWith(StringTable.GetString200(), StringComparison.OrdinalIgnoreCase) ?? false)
            ? entry
            : null);

        var targetValid = true;
        string? uiSha = null;
        // The target is skipped when the core check already failed, so coreFailure keeps the
        // core's reason. It is also skipped when the target is the core assembly itself.
        if (coreValid && targetAssembly is not null && targetAssembly != coreAssembly)
        {
            targetValid = ValidateAssemblyAttributionAndKey(targetAssembly, out var targetProduct, out var targetKeyFailure);
            // A non-blank product attribute from the target replaces the core's, so the report
            // names the application rather than the library.
            if (!string.IsNullOrWhiteSpace(targetProduct))
            {
                coreProduct = targetProduct;
            }
            if (!targetValid)
            {
                coreFailure = targetKeyFailure;
            }
            else
            {
                // The UI check runs only after the target's attribution and key pass. When the
                // target fails earlier, uiSha stays null and is reported as empty.
                var (uiHashOk, uiFailure, computedUiSha) = ValidateEmbeddedUiIntegrity(targetAssembly);
                uiSha = computedUiSha;
                if (!uiHashOk)
                {
                    targetValid = false;
                    coreFailure = uiFailure;
                }
            }
        }

        // TamperDetected is set to the negation of IsAuthentic, so callers may test either flag.
        var isAuthentic = coreValid && targetValid;
        var signatureHash = ComputeSignatureHash();
        // The executable hash is taken whether or not verification passed, and both of its fields
        // may be empty strings.
        var exec = ComputeExecutableSha256(targetAssembly);
        return new IntegrityReport(
            StringTable.GetString224(),
            StringTable.GetString225(),
            coreProduct ?? StringTable.GetString226(),
            StringTable.GetString227(),
            signatureHash,
            GetPublicKeyTokenHex(coreAssembly),
            uiSha ?? string.Empty,
            isAuthentic,
            TamperDetected: !isAuthentic,
            coreFailure,
            DateTime.UtcNow,
            exec.Sha256,
            exec.FileName);
    }

    public static IntegrityReport EnforceApplicationIntegrity(Assembly appAssembly)
    {
        var report = VerifyIntegrity(appAssembly);
        // The message joins several table strings around the failure reason.
        // StringTable.GetString229 stands in when no reason was set.
        if (!report.IsAuthentic || report.TamperDetected)
        {
            throw new SecurityException($"{StringTable.GetString228()}{report.FailureReason ?? StringTable.GetString229()}{StringTable.GetString230()}{StringTable.GetString231()}{StringTable.GetString224()}{StringTable.GetString9()}");
        }
        return report;
    }

    internal static bool ValidateAssemblyAttributionAndKey(Assembly assembly, out string? productAttr, out string? failureReason)
    {
        var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        productAttr = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        if (!string.Equals(company, StringTable.GetString224(), StringComparison.Ordinal))
        {
            failureReason = StringTable.GetString232() + assembly.GetName().Name + StringTable.GetString125();
            return false;
        }
        if (!string.Equals(copyright, StringTable.GetString225(), StringComparison.Ordinal))
        {
            failureReason = StringTable.GetString233() + assembly.GetName().Name + StringTable.GetString125();
            return false;
        }
        var token = GetPublicKeyTokenHex(assembly);
        if (!string.Equals(token, StringTable.GetString234(), StringComparison.OrdinalIgnoreCase))
        {
            failureReason = $"{StringTable.GetString235()}{assembly.GetName().Name}{StringTable.GetString236()}{token}{StringTable.GetString237()}";
            return false;
        }
        failureReason = null;
        return true;
    }

    private static (bool IsAuthentic, string? FailureReason, string UiSha256) ValidateEmbeddedUiIntegrity(Assembly appAssembly)
    {
        // Matching resources are sorted ignoring case, so the combined hash does not depend on the
        // order the runtime lists them.
        var resourceNames = appAssembly.GetManifestResourceNames()
            .Where(delegate (string resourceName)
            {
                return resourceName.StartsWith(StringTable.GetString882(), StringComparison.OrdinalIgnoreCase);
            })
            .OrderBy((string resourceName) => resourceName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An assembly with no matching resources passes with an empty hash.
        if (resourceNames.Length == 0)
        {
            return (true, null, string.Empty);
        }

        // Once resources exist, one named exactly StringTable.GetString883 (ignoring case) must be
        // among them, or the check fails before anything is hashed.
        if (!resourceNames.Any(delegate (string resourceName)
        {
            return resourceName.Equals(StringTable.GetString883(), StringComparison.OrdinalIgnoreCase);
        }))
        {
            return (false, StringTable.GetString238(), string.Empty);
        }

        var markerFound = false;
        using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var name in resourceNames)
        {
            // A resource whose stream comes back null is skipped and contributes nothing to the
            // hash.
            using var stream = appAssembly.GetManifestResourceStream(name);
            if (stream is null)
            {
                continue;
            }

            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            // Each resource's name is hashed before its bytes, so renaming a resource changes the
            // result even when its contents are unchanged.
            incrementalHash.AppendData(Encoding.UTF8.GetBytes(name));
            incrementalHash.AppendData(bytes);

            // Resources ending with StringTable.GetString239 are decoded as UTF-8 until one
            // contains both required strings. After that, later resources are still hashed but no
            // longer decoded.
            if (!markerFound && name.EndsWith(StringTable.GetString239(), StringComparison.OrdinalIgnoreCase))
            {
                var text = Encoding.UTF8.GetString(bytes);
                if (text.Contains(StringTable.GetString224(), StringComparison.Ordinal) &&
                    text.Contains(StringTable.GetString227(), StringComparison.Ordinal))
                {
                    markerFound = true;
                }
            }
        }

        // The hash is returned even when the marker is missing, so the failed report still shows
        // what was hashed.
        var uiSha256 = Convert.ToHexString(incrementalHash.GetHashAndReset());
        if (!markerFound)
        {
            return (false, StringTable.GetString240(), uiSha256);
        }

        return (true, null, uiSha256);
    }

    /// <summary>
    /// Prefers the running process's file and falls back to the target assembly's location. A null
    /// target, a path that does not exist, or any I/O exception yields two empty strings instead of
    /// throwing.
    /// </summary>
    private static (string FileName, string Sha256) ComputeExecutableSha256(Assembly? targetApp)
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                path = targetApp?.Location;
            }

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return (string.Empty, string.Empty);
            }

            using var stream = File.OpenRead(path);
            var hash = SHA256.HashData(stream);
            // Unlike ComputeSignatureHash, this hex digest is lowercased.
            return (Path.GetFileName(path), Convert.ToHexString(hash).ToLowerInvariant());
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }
}

/// <summary>
/// Holds the outcome of one verification. The two executable fields default to empty strings when
/// omitted.
/// </summary>
public sealed record IntegrityReport(
    string Creator,
    string Copyright,
    string Product,
    string SignatureToken,
    string SignatureHash,
    string PublicKeyToken,
    string EmbeddedUiSha256,
    bool IsAuthentic,
    bool TamperDetected,
    string? FailureReason,
    DateTime VerificationTimestamp,
    string ExecutableSha256 = "",
    string ExecutableFileName = "");

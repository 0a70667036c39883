/*
 * Export settings, with the source typed as the Cleanup service tier through an alias.
 */
using ExportSource = Cleanup.ServiceTier;

namespace Debloat;

public sealed record ExportOptions(
    ExportSource Source,
    string? Filter = null,
    string? OutputPath = null,
    string Format = "json",
    bool Compressed = false,
    bool Overwrite = false,
    bool Indented = false);

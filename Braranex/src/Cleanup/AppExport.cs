/*
 * Turns command-line arguments into ExportOptions and renders a list of installed apps in one of
 * three shapes: CSV, a package document built from the WingetExport types, or a plain JSON array
 * of rows. ParseArgs picks a command, an optional filter or output path, and a format, and it
 * limits that format to the three accepted values. MatchesPattern builds a case-insensitive
 * regular expression from a user pattern. Export chooses the output shape from the format string
 * and sends CSV fields through EscapeCsv, while both JSON shapes share one set of serializer
 * options.
 */
using App.Strings;
using Braranex.Core;
using Braranex.Core.Models;
using Debloat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Cleanup
{
    public static class AppExport
    {
        /// <summary>
        /// Both JSON branches of Export use these options, so their output always has camelCase
        /// property names and indentation.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        /// <summary>
        /// Scans the arguments from left to right. A later command argument overwrites an earlier
        /// one, and any argument it does not recognise is ignored. With no arguments at all, the
        /// result is the Interactive command with the default format.
        /// </summary>
        public static ExportOptions ParseArgs(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return new ExportOptions(ServiceTier.Interactive, null, null, StringTable.GetString793(), false, false, false);
            }

            ServiceTier command = ServiceTier.Interactive;
            string? filter = null;
            string? output = null;
            string format = StringTable.GetString793();
            bool byVendor = false;
            bool bySafety = false;
            bool previewOnly = false;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i].Trim();

                // A help alias returns at once and discards whatever earlier arguments had set.
                if (arg.Equals(StringTable.GetString794(), StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals(StringTable.GetString795(), StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals(StringTable.GetString796(), StringComparison.OrdinalIgnoreCase))
                {
                    return new ExportOptions(ServiceTier.Help, null, null, StringTable.GetString793(), false, false, false);
                }

                if (arg.Equals(StringTable.GetString797(), StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals(StringTable.GetString798(), StringComparison.OrdinalIgnoreCase))
                {
                    command = ServiceTier.List;
                }
                else if (arg.Equals(StringTable.GetString799(), StringComparison.OrdinalIgnoreCase))
                {
                    command = ServiceTier.Scan;
                }
                else if (arg.Equals(StringTable.GetString800(), StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals(StringTable.GetString801(), StringComparison.OrdinalIgnoreCase))
                {
                    command = ServiceTier.Export;
                    // Only a next argument that does not start with '-' is taken as the output
                    // path, and i moves past it so the loop does not parse it again. For example,
                    // the export alias followed by report sets output to report and ends the loop.
                    // The check reads the untrimmed argument.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith('-'))
                    {
                        output = args[++i];
                    }
                }
                else if (arg.Equals(StringTable.GetString545(), StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals(StringTable.GetString802(), StringComparison.OrdinalIgnoreCase))
                {
                    command = ServiceTier.Search;
                    // This uses the same look-ahead as export: the next argument becomes the
                    // filter unless it starts with '-'.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith('-'))
                    {
                        filter = args[++i];
                    }
                }
                else if (arg.Equals(StringTable.GetString803(), StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike export and search, the next argument becomes the format even if it
                    // starts with '-'. A format alias given last, with nothing after it, keeps the
                    // default.
                    if (i + 1 < args.Length)
                    {
                        format = args[++i].Trim().ToLowerInvariant();
                    }
                }
                else if (arg.Equals(StringTable.GetString804(), StringComparison.OrdinalIgnoreCase))
                {
                    byVendor = true;
                }
                else if (arg.Equals(StringTable.GetString805(), StringComparison.OrdinalIgnoreCase))
                {
                    bySafety = true;
                }
                else if (arg.Equals(StringTable.GetString806(), StringComparison.OrdinalIgnoreCase))
                {
                    previewOnly = true;
                }
            }

            // Any format other than the three accepted values falls back to the default, so the
            // options this returns always carry a known format.
            if (format != StringTable.GetString793() &&
                format != StringTable.GetString807() &&
                format != StringTable.GetString808())
            {
                format = StringTable.GetString793();
            }

            return new ExportOptions(command, filter, output, format, byVendor, bySafety, previewOnly);
        }

        public static bool MatchesPattern(string? value, string? pattern)
        {
            // Returns false when either the value or the pattern is null, empty or whitespace, so
            // such inputs never match.
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(pattern))
            {
                return false;
            }

            // Regex.Escape makes every metacharacter in the trimmed pattern literal. Two
            // substrings of the escaped text, defined in the table, are then replaced, and the
            // result is wrapped in a table prefix and suffix before the case-insensitive match.
            string regexPattern = StringTable.GetString809() + System.Text.RegularExpressions.Regex.Escape(pattern.Trim())
                .Replace(StringTable.GetString810(), StringTable.GetString811())
                .Replace(StringTable.GetString812(), StringTable.GetString9()) + StringTable.GetString813();
            return System.Text.RegularExpressions.Regex.IsMatch(value, regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public static string Export(IReadOnlyList<InstalledApp> apps, string format)
        {
            // A null format counts as the default. The format is then trimmed and lowercased, and
            // a value that matches neither branch below produces the JSON row array.
            string normalized = (format ?? StringTable.GetString793()).Trim().ToLowerInvariant();
            if (normalized == StringTable.GetString807())
            {
                var csv = new StringBuilder();
                // Writes the header row first, then one line per app in input order. The size is
                // written as a plain number and is not escaped.
                csv.AppendLine(StringTable.GetString814());
                foreach (var app in apps)
                {
                    string line = string.Join(StringTable.GetString815(),
                        EscapeCsv(app.Id),
                        EscapeCsv(app.DisplayName),
                        EscapeCsv(app.Publisher),
                        EscapeCsv(app.Version),
                        EscapeCsv(app.Source.ToString()),
                        EscapeCsv(app.Framework.ToString()),
                        app.EstimatedSizeBytes.ToString(),
                        EscapeCsv(app.InstallLocation),
                        EscapeCsv(app.WingetId));
                    csv.AppendLine(line);
                }

                return csv.ToString();
            }

            if (normalized == StringTable.GetString808())
            {
                // Each app is identified by its WingetId, or else its PackageFamilyName, or else
                // its DisplayName. Duplicates are dropped without regard to case and the first is
                // kept, so two apps sharing an id give one package.
                var packages = apps
                    .Select(app =>
                    {
                        if (string.IsNullOrWhiteSpace(app.WingetId))
                        {
                            return string.IsNullOrWhiteSpace(app.PackageFamilyName) ? app.DisplayName : app.PackageFamilyName;
                        }

                        return app.WingetId;
                    })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(identifier => new WingetExportPackage(identifier))
                    .ToList();

                // All packages go into a single source. The document is stamped with the current
                // UTC time, so two exports of the same list still differ in that field.
                var document = new WingetExportDocument(
                    StringTable.GetString816(),
                    DateTimeOffset.UtcNow,
                    new[]
                    {
                        new WingetExportSource(
                            packages,
                            new WingetExportSourceDetails(
                                StringTable.GetString808(),
                                StringTable.GetString817()))
                    });

                return JsonSerializer.Serialize(document, SerializerOptions);
            }

            // This default shape gives one row per app, and each row also carries
            // SupportsSilentUninstall, a field the CSV leaves out.
            var rows = apps
                .Select(app => new ExportAppRow(
                    app.Id,
                    app.DisplayName,
                    app.Publisher,
                    app.Version,
                    app.Source.ToString(),
                    app.Framework.ToString(),
                    app.EstimatedSizeBytes,
                    app.InstallLocation,
                    app.WingetId,
                    app.SupportsSilentUninstall))
                .ToList();

            return JsonSerializer.Serialize(rows, SerializerOptions);
        }

        private static string EscapeCsv(string? value)
        {
            // A null or empty value becomes a fixed string from the table.
            if (string.IsNullOrEmpty(value))
            {
                return StringTable.GetString818();
            }

            // Only a value containing a comma, double quote, carriage return or line feed is
            // wrapped in the table's delimiter string, and each copy of that string inside it is
            // replaced. For example, a publisher of Acme, Inc is wrapped, while Acme comes back
            // unchanged.
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                return StringTable.GetString89() + value.Replace(StringTable.GetString89(), StringTable.GetString819()) + StringTable.GetString89();
            }

            return value;
        }
    }
}

/*
 * Immutable record describing one hygiene item by id, kind, display name, target path, size and
 * reason. The hand-written constructor and Deconstruct give it the shape of a positional record,
 * and record equality compares all six properties.
 */
namespace Braranex.Core.Models;

public sealed record SafeHygieneItem {
    public SafeHygieneItem(string Id, SafeHygieneKind Kind, string DisplayName, string TargetPath, long SizeBytes, string Reason) {
        this.Id = Id;
        this.Kind = Kind;
        this.DisplayName = DisplayName;
        this.TargetPath = TargetPath;
        this.SizeBytes = SizeBytes;
        this.Reason = Reason;
    }
    public string Id { get; init; }
    public SafeHygieneKind Kind { get; init; }
    public string DisplayName { get; init; }
    public string TargetPath { get; init; }
    public long SizeBytes { get; init; }
    public string Reason { get; init; }
    /// <summary>
    /// The out parameters follow the constructor's order, so var (id, kind, name, path, size,
    /// reason) = item lines up with how the item was built.
    /// </summary>
    public void Deconstruct(out string Id, out SafeHygieneKind Kind, out string DisplayName, out string TargetPath, out long SizeBytes, out string Reason) {
        Id = this.Id;
        Kind = this.Kind;
        DisplayName = this.DisplayName;
        TargetPath = this.TargetPath;
        SizeBytes = this.SizeBytes;
        Reason = this.Reason;
    }
}

namespace Braranex.Core.Safety;

/// <summary>
/// ProtectionReason says why a target must not be removed; it is null when IsProtected is false.
/// </summary>
public sealed record SafetyEvaluation(bool IsProtected, string? ProtectionReason);

namespace Braranex.Core.Ipc;

/// <summary>
/// One request line sent to the elevated helper; PayloadJson is the method's payload serialized
/// on its own.
/// </summary>
public sealed record IpcRequest
{
    public string Token { get; init; } = string.Empty;
    public string Method { get; init; } = string.Empty;
    public string PayloadJson { get; init; } = string.Empty;
}

/// <summary>
/// The helper's one response line; ResultJson holds the serialized result when Ok is true.
/// </summary>
public sealed record IpcResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? ResultJson { get; init; }
}

/*
 * Positional record holding one executable's trust status, signer details, SHA-256 hash and an
 * optional note that defaults to null.
 */
namespace Braranex.Core.Models;

public sealed record BinaryTrustInfo(
    string AppId,
    string AppName,
    string ExecutablePath,
    BinaryTrustStatus Status,
    string SignerSubject,
    string SignerThumbprint,
    string Sha256,
    string? Note = null);

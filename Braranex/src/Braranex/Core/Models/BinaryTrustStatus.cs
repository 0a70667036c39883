/*
 * Lists trust outcomes for a binary; the attribute makes JSON carry member names, not numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braranex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum BinaryTrustStatus
    {
        VerifiedSigned,
        Unsigned,
        MissingBinary,
        Unknown
    }
}

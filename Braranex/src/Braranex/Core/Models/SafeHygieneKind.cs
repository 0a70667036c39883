/*
 * Three hygiene finding kinds, written to JSON by name through the string converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braranex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SafeHygieneKind
    {
        BrokenShortcut,
        EmptyFolder,
        StaleTempFile
    }
}

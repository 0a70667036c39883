/*
 * Groups removable preinstalled software into three categories, serialized to JSON by member name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braranex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DebloatCategory
    {
        SafeBloatware,
        OemTrialware,
        OptionalMicrosoft
    }
}

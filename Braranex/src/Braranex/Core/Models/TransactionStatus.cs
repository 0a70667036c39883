/*
 * Lifecycle states of a transaction, from in progress through completion, restore or failure.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braranex.Core.Models
{
    public enum TransactionStatus
    {
        InProgress,
        Completed,
        CompletedRebootRequired,
        Restored,
        Failed
    }
}

namespace Cleanup
{
    /// <summary>
    /// Tiers are ordered from Primary to Senary, so numeric comparison follows that order.
    /// </summary>
    public enum ServiceTier
    {
        Primary,
        Secondary,
        Tertiary,
        Quaternary,
        Quinary,
        Senary,
        // The command names AppExport parses arguments into, one per tier in the same order.
        Interactive = Primary,
        Help = Secondary,
        List = Tertiary,
        Scan = Quaternary,
        Export = Quinary,
        Search = Senary
    }
}

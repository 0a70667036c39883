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
        Senary
    }
}

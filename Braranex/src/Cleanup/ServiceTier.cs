namespace Cleanup
{
    /// <summary>
    /// The command modes AppExport parses arguments into, ordered from Interactive to Search, so
    /// numeric comparison follows that order.
    /// </summary>
    public enum ServiceTier
    {
        Interactive,
        Help,
        List,
        Scan,
        Export,
        Search
    }
}

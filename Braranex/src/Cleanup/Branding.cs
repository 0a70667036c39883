namespace Cleanup;

public static class Branding
{
    public const string ProductName = "Braranex";

    /// <summary>
    /// The file each rollback transaction folder keeps its record in.
    /// </summary>
    public const string TransactionFileName = "transaction.json";
}

namespace TypeAliases
{
    /// <summary>Imported with <c>using static</c> by the batch-run window; it defines no members.</summary>
    public static class Types
    {
    }
}

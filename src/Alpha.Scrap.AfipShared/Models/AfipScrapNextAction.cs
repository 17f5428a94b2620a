namespace Alpha.Scrap.AfipShared.Models
{
    /// <summary>Lo que falta hacer con una factura o un permiso; se guarda como número (schema.sql).</summary>
    public enum AfipScrapNextAction
    {
        /// <summary>
        /// Saved as numbers in this order (Try 0 to Done 3), so reordering misreads stored rows.
        /// </summary>
        Try,
        Retry,
        ActionRequired,
        Done
    }
}

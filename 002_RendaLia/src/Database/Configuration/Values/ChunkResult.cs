namespace RendaLia.Database.Configuration.Values
{
    /// <summary>
    /// The result of the data chunk handling
    /// </summary>
    public class ChunkResult
    {
        /// <summary>
        /// Total number of items processed
        /// </summary>
        public int ProcessedCount { get; set; } = 0;
        /// <summary>
        /// Number of updated values
        /// </summary>
        public int UpdatedCount { get; set; } = 0;
        /// <summary>
        /// Number of inserted values
        /// </summary>
        public int InsertedCount { get; set; } = 0;
        /// <summary>
        /// Number of unchanged values
        /// </summary>
        public int UnchangedCount { get; set; } = 0;
        /// <summary>
        /// Number of invalid values
        /// </summary>
        public int InvalidCount { get; set; } = 0;
        /// <summary>
        /// Number of requeued items
        /// </summary>
        public int RequeuedCount { get; set; } = 0;
        /// <summary>
        /// Number of dropped items
        /// </summary>
        public int DroppedCount { get; set; } = 0;
    }
}

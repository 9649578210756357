using BOSCommon.Node.Common;

namespace RendaLia.Database.Configuration.Values
{
    /// <summary>
    /// A value is identified by its host and value name. WriteValue only marks it dirty; the writer
    /// loop or FlushPendingDataAsync does the database write.
    /// </summary>
    public interface IValueService
    {
        /// <summary>
        /// Configuration for the background value writer.
        /// </summary>
        ValueDataAccessConfig ValueWriterConfiguration { set; get; }

        /// <summary>
        /// Reads all value records from the database and sets them on the node hierarchy.
        /// </summary>
        /// <param name="root">The root node of the configuration tree.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>A task that completes when all values have been set.</returns>
        Task ReadAndSetValuesAsync(NodeHost root, CancellationToken token);

        /// <summary>
        /// Starts the background value writer loop.
        /// </summary>
        void StartWriter();

        /// <summary>
        /// Stops the background value writer.
        /// </summary>
        Task StopWriterAsync();

        /// <summary>
        /// Marks a value as dirty so the writer will persist it.
        /// </summary>
        /// <param name="host">The node host owning the value.</param>
        /// <param name="valueName">The name of the value to mark as dirty.</param>
        void WriteValue(NodeHost host, string valueName);


        /// <summary>
        /// Flushes all pending data to the database.
        /// </summary>
        Task FlushPendingDataAsync();
        /// <summary>
        /// Discards pending values instead of writing them. Call FlushPendingDataAsync first if
        /// they must be kept.
        /// </summary>
        Task ClearPendingDataAsync();
    }
}

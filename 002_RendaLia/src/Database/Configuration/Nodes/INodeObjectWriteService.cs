using BOSCommon.Node.Common;

namespace RendaLia.Database.Configuration.Nodes
{
    /// <summary>
    /// Dirty nodes are tracked per hostId until the background writer or FlushPendingDataAsync
    /// persists them. ClearPendingData drops them without writing.
    /// </summary>
    public interface INodeObjectWriteService
    {
        /// <summary>
        /// Configuration for the background node writer.
        /// </summary>
        NodeObjectWriteConfig WriterConfiguration { set; get; }

        /// <summary>
        /// Starts the background writer loop.
        /// </summary>
        void StartWriter();

        /// <summary>
        /// Stops the background writer.
        /// </summary>
        Task StopWriterAsync();

        /// <summary>
        /// Marks a <see cref="NodeBase"/> object as dirty so the writer will persist it.
        /// </summary>
        void MarkDirty(long hostId, NodeBase nodeObject);

        /// <summary>
        /// Flushes all pending data to the database.
        /// </summary>
        Task FlushPendingDataAsync();

        /// <summary>
        /// Clears all pending data.
        /// </summary>
        void ClearPendingData();
    }
}

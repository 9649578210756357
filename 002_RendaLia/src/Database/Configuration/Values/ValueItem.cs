/*
 * Named, typed, serialized value owned by a configuration node; the context keeps each Name unique
 * per node and deletes values with their node.
 */
using RendaLia.Database.Configuration.Nodes;
using System;

namespace RendaLia.Database.Configuration.Values
{
    public record ValueItem
    {
        public long Id { get; set; }
        public required long NodeItemId { get; set; }
        public NodeItem NodeItem { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string SerializedValue { get; set; }
    }
}

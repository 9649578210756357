using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using System;

namespace RendaLia.Database.Configuration
{
    /// <summary>
    /// Holds the node tree, its values and the blocked address list.
    /// </summary>
    public class ConfigurationContext(DbContextOptions options) : DbContext(options)
    {
        public static string FileName => "Configuration.db";

        /// <summary>
        /// The table containing all the nodes data
        /// </summary>
        public DbSet<NodeItem> Nodes { get; set; }
        /// <summary>
        /// The table containing all the values data
        /// </summary>
        public DbSet<ValueItem> Values { get; set; }
        /// <summary>
        /// The table containing all the blocked ip address data
        /// </summary>
        public DbSet<BlocklistItem> Blocklist { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // A node belongs to at most one parent, and deleting a parent deletes its whole
            // subtree.
            modelBuilder.Entity<NodeItem>(node =>
            {
                node.HasKey(e => e.Id);
                node.Property(e => e.Id).ValueGeneratedOnAdd();

                // Relationship with parent
                node.HasOne(n => n.Parent)
                    .WithMany()
                    .HasForeignKey(n => n.ParentId)
                    .OnDelete(DeleteBehavior.Cascade);

                // Unique index on combination
                node.HasIndex(p => new { p.ParentId, p.Index })
                    .IsUnique();

                // Unique index on combination
                node.HasIndex(p => new { p.ParentId, p.Name })
                .IsUnique();

                // Unique index on combination
                node.HasIndex(p => new { p.Guid })
                .IsUnique();

                // Shadow/computed property for root
                node.Property<int?>("IsRoot")
                    .HasComputedColumnSql("CASE WHEN ParentId IS NULL THEN 1 ELSE NULL END", stored: false);

                // Unique index on the computed column
                node.HasIndex("IsRoot")
                    .IsUnique();
            });

            // Values are removed along with their node, and a node cannot hold two values of the
            // same name.
            modelBuilder.Entity<ValueItem>(value =>
            {
                //Build relationship with node
                value.HasOne(v => v.NodeItem)
                    .WithMany()
                    .HasForeignKey(v => v.NodeItemId)
                    .OnDelete(DeleteBehavior.Cascade);

                value.Property(e => e.Id).ValueGeneratedOnAdd();

                // Unique index on combination
                value.HasIndex(p => new { p.NodeItemId, p.Name })
                    .IsUnique();
            });

            modelBuilder.Entity<BlocklistItem>(blocked =>
            {
                blocked.Property(e => e.Id).ValueGeneratedOnAdd();
            });

            base.OnModelCreating(modelBuilder);
        }
    }
}

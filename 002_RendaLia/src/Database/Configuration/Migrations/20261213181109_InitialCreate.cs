/*
 * Creates the configuration database's three tables: Blocklist, Nodes as a tree in which each row
 * points to its parent row, and Values holding a node's named serialized values. Unique indexes
 * keep the tree's rules: at most one root, no two siblings sharing a name or an Index, and one
 * value per name on a node. Down drops the same tables, taking Values before the Nodes table it
 * references.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RendaLia.Database.Configuration.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Blocklist has no foreign key to the other tables. LastBlockedUtc is a DateTime
            // stored as TEXT, since SQLite has no date column type.
            migrationBuilder.CreateTable(
                name: "Blocklist",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Address = table.Column<string>(type: "TEXT", nullable: false),
                    LastBlockedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Blocklist", x => x.Id);
                });

            // A row whose ParentId is null is the root, and every other row hangs under its
            // parent. Index orders a node among its siblings and is a uint kept as an INTEGER
            // column.
            migrationBuilder.CreateTable(
                name: "Nodes",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ParentId = table.Column<long>(type: "INTEGER", nullable: true),
                    Guid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    MediaPath = table.Column<string>(type: "TEXT", nullable: true),
                    Index = table.Column<uint>(type: "INTEGER", nullable: false),
                    SerializedNodeObject = table.Column<string>(type: "TEXT", nullable: true),
                    IsRoot = table.Column<int>(type: "INTEGER", nullable: true, computedColumnSql: "CASE WHEN ParentId IS NULL THEN 1 ELSE NULL END", stored: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Nodes", x => x.Id);
                    // The foreign key points back into Nodes with a cascade. Deleting a node
                    // removes its children, their children in turn, and so its whole subtree.
                    table.ForeignKey(
                        name: "FK_Nodes_Nodes_ParentId",
                        column: x => x.ParentId,
                        principalTable: "Nodes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row is one named value of one node. Its Type and SerializedValue are both
            // required text.
            migrationBuilder.CreateTable(
                name: "Values",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NodeItemId = table.Column<long>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    SerializedValue = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Values", x => x.Id);
                    // When a node is removed, directly or through the Nodes cascade, its values
                    // are removed with it.
                    table.ForeignKey(
                        name: "FK_Values_Nodes_NodeItemId",
                        column: x => x.NodeItemId,
                        principalTable: "Nodes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Two rows cannot carry the same Guid, so a Guid finds at most one node.
            migrationBuilder.CreateIndex(
                name: "IX_Nodes_Guid",
                table: "Nodes",
                column: "Guid",
                unique: true);

            // IsRoot is a virtual computed column: 1 for a row without a parent and NULL for any
            // other. A SQLite unique index treats NULLs as distinct, so any number of child rows
            // pass this index. A second parentless row would repeat the 1 and is refused, which
            // limits the tree to one root.
            migrationBuilder.CreateIndex(
                name: "IX_Nodes_IsRoot",
                table: "Nodes",
                column: "IsRoot",
                unique: true);

            // No two children of one parent may share an Index. Moving a node into a position that
            // is already taken fails.
            migrationBuilder.CreateIndex(
                name: "IX_Nodes_ParentId_Index",
                table: "Nodes",
                columns: new[] { "ParentId", "Index" },
                unique: true);

            // Sibling names must differ. For example, a second "Lamp" under the same parent is
            // refused, while a "Lamp" under a different parent is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_Nodes_ParentId_Name",
                table: "Nodes",
                columns: new[] { "ParentId", "Name" },
                unique: true);

            // A node holds at most one value per name, so writing a value again must update the
            // existing row rather than insert a new one.
            migrationBuilder.CreateIndex(
                name: "IX_Values_NodeItemId_Name",
                table: "Values",
                columns: new[] { "NodeItemId", "Name" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Blocklist depends on no other table, so dropping it first is fine.
            migrationBuilder.DropTable(
                name: "Blocklist");

            // Values references Nodes, so it must be gone before Nodes can be dropped.
            migrationBuilder.DropTable(
                name: "Values");

            migrationBuilder.DropTable(
                name: "Nodes");
        }
    }
}

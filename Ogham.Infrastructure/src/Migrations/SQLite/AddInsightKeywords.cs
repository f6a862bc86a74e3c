/*
 * Adds a nullable Keywords TEXT column, capped at 2048 characters, to the Insights table, and Down
 * drops it again to undo the change.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Ogham.Infrastructure.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class AddInsightKeywords : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Insights rows need no value when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "Keywords",
                table: "Insights",
                type: "TEXT",
                maxLength: 2048,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored keywords are lost when the column is dropped.
            migrationBuilder.DropColumn(
                name: "Keywords",
                table: "Insights");
        }
    }
}

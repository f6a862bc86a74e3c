using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Ogham.Infrastructure.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Link tables and the insight children go first: they hold foreign keys to Episodes,
            // Insights and Tags, so dropping those parents earlier could fail while foreign key
            // enforcement is on.
            migrationBuilder.DropTable(
                name: "EpisodeInsights");

            migrationBuilder.DropTable(
                name: "EpisodeTags");

            migrationBuilder.DropTable(
                name: "InsightAuditLogs");

            migrationBuilder.DropTable(
                name: "InsightTags");

            migrationBuilder.DropTable(
                name: "InsightUsageFeedbacks");

            migrationBuilder.DropTable(
                name: "PersonalAccessTokens");

            // Parents are dropped only after every table that references them is gone.
            migrationBuilder.DropTable(
                name: "Episodes");

            migrationBuilder.DropTable(
                name: "Tags");

            migrationBuilder.DropTable(
                name: "Insights");
        }
    }
}

/*
 * Adds the new columns to PersonalAccessTokens, Episodes and InsightUsageFeedbacks, then creates
 * the QueryLogs table and its indexes. Down undoes the same changes in reverse order. The partial
 * designer half holds the target model that these steps must keep in step with.
 */
namespace Ogham.Infrastructure.Migrations.SQLite;

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Ogham.Infrastructure.Persistence;

/// <inheritdoc />
[DbContext(typeof(SqliteDbContext))]
[Migration("20260430120000_AddObservabilityPhase1")]
public partial class AddObservabilityPhase1 : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rows that already exist get 1 (true) in this new NOT NULL column. SQLite stores bool as
        // INTEGER, and the target model gives the same default.
        migrationBuilder.AddColumn<bool>(
            name: "FairUseApplies",
            table: "PersonalAccessTokens",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        // Nullable with no foreign key, so old episodes stay valid with PatId null. Only QueryLog
        // is linked to PersonalAccessToken in the target model.
        migrationBuilder.AddColumn<Guid>(
            name: "PatId",
            table: "Episodes",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "PatId",
            table: "InsightUsageFeedbacks",
            type: "TEXT",
            nullable: true);

        // A plain nullable Guid column with no constraint, so rows need not point to an existing
        // QueryLogs row.
        migrationBuilder.AddColumn<Guid>(
            name: "QueryLogId",
            table: "InsightUsageFeedbacks",
            type: "TEXT",
            nullable: true);

        // Guids and DateTimes are stored as TEXT on SQLite. The nullable columns hold optional
        // query inputs and timings, while the counts and Mode are required.
        migrationBuilder.CreateTable(
            name: "QueryLogs",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                PatId = table.Column<Guid>(type: "TEXT", nullable: true),
                ClientSystemName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                ClientInstanceId = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                Situation = table.Column<string>(type: "TEXT", nullable: false),
                FilterTags = table.Column<string>(type: "TEXT", nullable: true),
                FilterCategory = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                FilterStatus = table.Column<string>(type: "TEXT", nullable: true),
                RequestedLimit = table.Column<int>(type: "INTEGER", nullable: true),
                MinEffectiveScore = table.Column<float>(type: "REAL", nullable: true),
                ReturnedCount = table.Column<int>(type: "INTEGER", nullable: false),
                CandidateCount = table.Column<int>(type: "INTEGER", nullable: false),
                ReturnedInsights = table.Column<string>(type: "TEXT", nullable: false),
                PendingOutcomesCount = table.Column<int>(type: "INTEGER", nullable: false),
                EmbeddingLatencyMs = table.Column<int>(type: "INTEGER", nullable: true),
                TotalLatencyMs = table.Column<int>(type: "INTEGER", nullable: false),
                Mode = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_QueryLogs", x => x.Id);
                // With SetNull, deleting a token keeps its query logs and sets their PatId to null
                // instead of deleting them by cascade.
                table.ForeignKey(
                    name: "FK_QueryLogs_PersonalAccessTokens_PatId",
                    column: x => x.PatId,
                    principalTable: "PersonalAccessTokens",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });

        // These three indexes match the HasIndex calls for QueryLog in the target model. A new
        // index added here must also be added there.
        migrationBuilder.CreateIndex(
            name: "IX_QueryLogs_ClientSystemName",
            table: "QueryLogs",
            column: "ClientSystemName");

        migrationBuilder.CreateIndex(
            name: "IX_QueryLogs_PatId",
            table: "QueryLogs",
            column: "PatId");

        migrationBuilder.CreateIndex(
            name: "IX_QueryLogs_Timestamp",
            table: "QueryLogs",
            column: "Timestamp");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping this table first removes its foreign key to PersonalAccessTokens before that
        // table is changed below.
        migrationBuilder.DropTable(name: "QueryLogs");

        migrationBuilder.DropColumn(name: "QueryLogId", table: "InsightUsageFeedbacks");
        migrationBuilder.DropColumn(name: "PatId", table: "InsightUsageFeedbacks");
        migrationBuilder.DropColumn(name: "PatId", table: "Episodes");
        // Values stored in this column are lost when it is dropped. Running Up again brings back
        // the default of true for every row.
        migrationBuilder.DropColumn(name: "FairUseApplies", table: "PersonalAccessTokens");
    }
}

/*
 * Creates the first SQLite schema for the store: nine tables holding episodes, insights, tags,
 * access tokens and the rows that link or hang off them, followed by their secondary indexes. Down
 * removes every one of those tables. Up runs in a fixed sequence: all tables first, with each
 * child table's foreign keys declared inline, then every index once all tables exist. Down drops
 * children before parents, so no table is dropped while another still references it. The other
 * partial part of InitialCreate records the target model, and the columns, lengths and keys built
 * here match that model.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Ogham.Infrastructure.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Parents are created first: Episodes, Insights, PersonalAccessTokens and Tags hold no
            // foreign keys, and the link tables and insight children below reference them.
            // Embedding, Keywords, PatId, QueryLogId, FairUseApplies and QueryLogs are not created
            // here; the later migrations add them.
            migrationBuilder.CreateTable(
                name: "Episodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClientSystemName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    ClientSystemVersion = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    ClientInstanceId = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    WorkflowType = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    WorkflowGoal = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    WorkflowPhase = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    AgentId = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    AgentType = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    StepName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    TaskDescription = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    Situation = table.Column<string>(type: "TEXT", nullable: false),
                    Options = table.Column<string>(type: "TEXT", nullable: true),
                    DecisionChosenOption = table.Column<string>(type: "TEXT", nullable: false),
                    DecisionReasoning = table.Column<string>(type: "TEXT", nullable: false),
                    EscalationType = table.Column<string>(type: "TEXT", nullable: false),
                    DebateTrace = table.Column<string>(type: "TEXT", nullable: true),
                    OutcomeResult = table.Column<string>(type: "TEXT", nullable: true),
                    OutcomeDescription = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    OutcomeMetrics = table.Column<string>(type: "TEXT", nullable: true),
                    OutcomeObservedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HumanFeedbackRating = table.Column<string>(type: "TEXT", nullable: true),
                    HumanFeedbackComment = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    HumanFeedbackTimestamp = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HumanFeedbackReviewer = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Quality = table.Column<string>(type: "TEXT", nullable: false),
                    DistillationStatus = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Episodes is keyed on a Guid stored as TEXT with no database default, so
                    // every insert must supply its own Id. Only Id, ClientSystemName, Situation,
                    // DecisionChosenOption, DecisionReasoning, EscalationType, Quality,
                    // DistillationStatus and CreatedAt reject null. SQLite does not enforce
                    // maxLength on TEXT, so the 128, 256, 1024 and 2048 limits live only in the EF
                    // Core model, and the database accepts longer values.
                    table.PrimaryKey("PK_Episodes", x => x.Id);
                });

            // In Insights, Confidence and RelevanceScore are single-precision floats stored as
            // REAL, and AccessCount is a 32-bit INTEGER. LastAccessedAt is the only nullable
            // column, so a row can exist with no access time recorded.
            migrationBuilder.CreateTable(
                name: "Insights",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SituationPattern = table.Column<string>(type: "TEXT", nullable: false),
                    Recommendation = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    Confidence = table.Column<float>(type: "REAL", nullable: false),
                    RelevanceScore = table.Column<float>(type: "REAL", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    AccessCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastAccessedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Insights", x => x.Id);
                });

            // In PersonalAccessTokens, KeyHash is required and capped at 64 characters in the
            // model. ExpiresAt, RevokedAt and LastUsedAt are nullable, so a new row can carry none
            // of them. KeyHash is the only column here indexed besides the key.
            migrationBuilder.CreateTable(
                name: "PersonalAccessTokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    KeyHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Scopes = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RevokedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastUsedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PersonalAccessTokens", x => x.Id);
                });

            // In Tags, Value is required and capped at 256 in the model. HalfLifeDays is a
            // nullable INTEGER, so a tag may carry no value for it.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    HalfLifeDays = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                });

            // The link tables use composite keys, so one pair can be linked only once. Deleting
            // either side removes the link rows with it.
            migrationBuilder.CreateTable(
                name: "EpisodeInsights",
                columns: table => new
                {
                    EpisodeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InsightId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Putting EpisodeId first in the composite key lets the primary-key index also
                    // serve lookups by EpisodeId alone. Finding every episode linked to one
                    // insight cannot use this index, so IX_EpisodeInsights_InsightId below covers
                    // that case.
                    table.PrimaryKey("PK_EpisodeInsights", x => new { x.EpisodeId, x.InsightId });
                    // Constraint names follow the pattern FK_table_principal_column. A later
                    // change that drops or alters one of these keys has to use the exact name
                    // given here.
                    table.ForeignKey(
                        name: "FK_EpisodeInsights_Episodes_EpisodeId",
                        column: x => x.EpisodeId,
                        principalTable: "Episodes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // A cascade from Insights removes only the matching EpisodeInsights rows. The
                    // Episode on the other side of each link stays.
                    table.ForeignKey(
                        name: "FK_EpisodeInsights_Insights_InsightId",
                        column: x => x.InsightId,
                        principalTable: "Insights",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "EpisodeTags",
                columns: table => new
                {
                    EpisodeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TagId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key order matches EpisodeInsights: EpisodeId-first lookups use the
                    // primary key, and tag-first lookups rely on IX_EpisodeTags_TagId.
                    table.PrimaryKey("PK_EpisodeTags", x => new { x.EpisodeId, x.TagId });
                    table.ForeignKey(
                        name: "FK_EpisodeTags_Episodes_EpisodeId",
                        column: x => x.EpisodeId,
                        principalTable: "Episodes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a Tag clears its rows here and, through FK_InsightTags_Tags_TagId,
                    // in InsightTags as well, but the episodes and insights it was attached to
                    // remain.
                    table.ForeignKey(
                        name: "FK_EpisodeTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Audit history and usage feedback belong to their insight: deleting the insight
            // deletes them too.
            migrationBuilder.CreateTable(
                name: "InsightAuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InsightId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    Actor = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Comment = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    OccurredAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InsightAuditLogs", x => x.Id);
                    // InsightId is non-nullable, so every audit row names one insight. While
                    // SQLite foreign-key enforcement is on, an insert whose InsightId matches no
                    // Insights row is rejected.
                    table.ForeignKey(
                        name: "FK_InsightAuditLogs_Insights_InsightId",
                        column: x => x.InsightId,
                        principalTable: "Insights",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "InsightTags",
                columns: table => new
                {
                    InsightId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TagId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // InsightId leads this key, so finding all tags of one insight uses the
                    // primary key. Finding all insights carrying one tag needs
                    // IX_InsightTags_TagId.
                    table.PrimaryKey("PK_InsightTags", x => new { x.InsightId, x.TagId });
                    table.ForeignKey(
                        name: "FK_InsightTags_Insights_InsightId",
                        column: x => x.InsightId,
                        principalTable: "Insights",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_InsightTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unlike Episodes, InsightUsageFeedbacks allows ClientSystemName to be null. Rating
            // and CreatedAt are its only required columns besides the keys.
            migrationBuilder.CreateTable(
                name: "InsightUsageFeedbacks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InsightId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Rating = table.Column<string>(type: "TEXT", nullable: false),
                    ClientSystemName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Comment = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InsightUsageFeedbacks", x => x.Id);
                    // Like the audit table, feedback rows need an existing insight, and they have
                    // no cascade path from Episodes or Tags.
                    table.ForeignKey(
                        name: "FK_InsightUsageFeedbacks_Insights_InsightId",
                        column: x => x.InsightId,
                        principalTable: "Insights",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are created only after every CreateTable call because each needs its table
            // to exist, and their order among themselves does not matter. This one covers the
            // column that is second in the EpisodeInsights composite key.
            migrationBuilder.CreateIndex(
                name: "IX_EpisodeInsights_InsightId",
                table: "EpisodeInsights",
                column: "InsightId");

            // Non-unique, so many episodes may share one ClientSystemName.
            migrationBuilder.CreateIndex(
                name: "IX_Episodes_ClientSystemName",
                table: "Episodes",
                column: "ClientSystemName");

            // DateTime values are stored as TEXT, so ordering through this index is text ordering.
            // That matches time order only while every stored value uses the same format and
            // offset.
            migrationBuilder.CreateIndex(
                name: "IX_Episodes_CreatedAt",
                table: "Episodes",
                column: "CreatedAt");

            // Non-unique index on the required DistillationStatus text column, so many episodes
            // may share one status.
            migrationBuilder.CreateIndex(
                name: "IX_Episodes_DistillationStatus",
                table: "Episodes",
                column: "DistillationStatus");

            // Covers TagId, the second column of the EpisodeTags key, which the primary key cannot
            // serve on its own.
            migrationBuilder.CreateIndex(
                name: "IX_EpisodeTags_TagId",
                table: "EpisodeTags",
                column: "TagId");

            // SQLite does not index foreign-key columns by itself. Without this index, a cascade
            // delete of an insight would scan the whole audit table to find its rows.
            migrationBuilder.CreateIndex(
                name: "IX_InsightAuditLogs_InsightId",
                table: "InsightAuditLogs",
                column: "InsightId");

            // Like Episodes.CreatedAt, OccurredAt is TEXT, so range and order queries through this
            // index compare text rather than time values.
            migrationBuilder.CreateIndex(
                name: "IX_InsightAuditLogs_OccurredAt",
                table: "InsightAuditLogs",
                column: "OccurredAt");

            migrationBuilder.CreateIndex(
                name: "IX_Insights_Category",
                table: "Insights",
                column: "Category");

            // RelevanceScore is a REAL, so this index orders by numeric value. For example, 0.9
            // sorts after 0.25.
            migrationBuilder.CreateIndex(
                name: "IX_Insights_RelevanceScore",
                table: "Insights",
                column: "RelevanceScore");

            migrationBuilder.CreateIndex(
                name: "IX_Insights_Status",
                table: "Insights",
                column: "Status");

            // TagId is second in the InsightTags key, so tag-first lookups and cascades from Tags
            // use this index rather than the primary key.
            migrationBuilder.CreateIndex(
                name: "IX_InsightTags_TagId",
                table: "InsightTags",
                column: "TagId");

            // Like the audit-log index, this keeps cascade deletes and per-insight feedback
            // lookups from scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_InsightUsageFeedbacks_InsightId",
                table: "InsightUsageFeedbacks",
                column: "InsightId");

            // Two tokens can never share a hash, and two tags can never share a value: both
            // indexes are unique, so a duplicate insert fails at the database.
            migrationBuilder.CreateIndex(
                name: "IX_PersonalAccessTokens_KeyHash",
                table: "PersonalAccessTokens",
                column: "KeyHash",
                unique: true);

            // No collation is given, so uniqueness uses SQLite's default BINARY comparison. Values
            // that differ only in letter case, such as "Ops" and "ops", count as two distinct
            // tags.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_Value",
                table: "Tags",
                column: "Value",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The five link and child tables are dropped first because each references Episodes,
            // Insights or Tags. Their indexes and foreign keys go away with the tables, so no
            // separate DropIndex calls are needed. Running Down deletes all stored data.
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

            // PersonalAccessTokens references no table and no table references it, so its place in
            // this sequence is free.
            migrationBuilder.DropTable(
                name: "PersonalAccessTokens");

            // Episodes is dropped only after EpisodeInsights and EpisodeTags, the two tables that
            // pointed at it, are gone.
            migrationBuilder.DropTable(
                name: "Episodes");

            migrationBuilder.DropTable(
                name: "Tags");

            // Insights goes last. By this point all four tables that referenced it
            // (EpisodeInsights, InsightAuditLogs, InsightTags and InsightUsageFeedbacks) have been
            // removed.
            migrationBuilder.DropTable(
                name: "Insights");
        }
    }
}

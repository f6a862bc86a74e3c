/*
 * Adds a nullable TEXT column named Embedding to the Episodes and Insights tables of the SQLite
 * store, and removes both columns again on rollback. Up and Down touch the same two tables, so
 * running Down after Up brings back the earlier column set, though any values stored in the new
 * columns are lost. BuildTargetModel describes the whole model as EF Core should see it once Up
 * has run, and EF Core reads that description as this migration's target model. It declares every
 * entity's columns, keys and indexes first, then the foreign-key relationships, then the
 * collection navigations, so each entity a relationship names is already declared.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Ogham.Infrastructure.Persistence;

#nullable disable

#pragma warning disable CA1861

namespace Ogham.Infrastructure.Migrations.SQLite
{
    /// <summary>
    /// Binds the migration to SqliteDbContext, so it is applied only when that context's migrations
    /// run. The Migration attribute's id string sets the order among that context's migrations,
    /// because EF Core sorts by the id.
    /// </summary>
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260428130000_AddEmbeddingColumn")]
    public class AddEmbeddingColumn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so rows already in Episodes simply get
            // NULL. If it were made required, adding it to a table that already holds rows would
            // need a default value.
            migrationBuilder.AddColumn<string>(
                name: "Embedding",
                table: "Episodes",
                type: "TEXT",
                nullable: true);

            // Insights gets the same nullable TEXT column, and existing insight rows likewise
            // start out as NULL.
            migrationBuilder.AddColumn<string>(
                name: "Embedding",
                table: "Insights",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every embedding stored on episodes. Episode rows and
            // their other columns are kept.
            migrationBuilder.DropColumn(
                name: "Embedding",
                table: "Episodes");

            // Drops the column from Insights in the same way. This removes the second of the two
            // columns that Up added.
            migrationBuilder.DropColumn(
                name: "Embedding",
                table: "Insights");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core product version in the target model as an annotation. It does
            // not change the schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.7");

            // The Episode entity appears here with its full column list, including the Embedding
            // column this migration adds, because the target model must match the schema as it
            // stands after Up.
            modelBuilder.Entity("Ogham.Domain.Entities.Episode", b =>
                {
                    // In SQLite, Guid keys and DateTime values are stored as TEXT throughout this
                    // model, and float values are stored as REAL.
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("AgentId")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("AgentType")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientInstanceId")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // IsRequired makes the column NOT NULL. Properties without it, such as AgentId
                    // above, stay nullable.
                    b.Property<string>("ClientSystemName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientSystemVersion")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DebateTrace")
                        .HasColumnType("TEXT");

                    b.Property<string>("DecisionChosenOption")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DecisionReasoning")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DistillationStatus")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Matches the column added to Episodes in Up: TEXT, nullable, with no maximum
                    // length.
                    b.Property<string>("Embedding")
                        .HasColumnType("TEXT");

                    b.Property<string>("EscalationType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SQLite does not enforce HasMaxLength on TEXT columns. The length stays in
                    // the model as metadata and is not checked by the store.
                    b.Property<string>("HumanFeedbackComment")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("HumanFeedbackRating")
                        .HasColumnType("TEXT");

                    b.Property<string>("HumanFeedbackReviewer")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("HumanFeedbackTimestamp")
                        .HasColumnType("TEXT");

                    b.Property<string>("Options")
                        .HasColumnType("TEXT");

                    b.Property<string>("OutcomeDescription")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("OutcomeMetrics")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OutcomeObservedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("OutcomeResult")
                        .HasColumnType("TEXT");

                    b.Property<string>("Quality")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Situation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("StepName")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("TaskDescription")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowGoal")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowPhase")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("WorkflowType")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // Indexes are declared on ClientSystemName, CreatedAt and DistillationStatus
                    // so that lookups on those columns do not have to scan the table.
                    b.HasKey("Id");

                    b.HasIndex("ClientSystemName");

                    b.HasIndex("CreatedAt");

                    b.HasIndex("DistillationStatus");

                    b.ToTable("Episodes", (string)null);
                });

            // A join row links one episode to one insight. The composite key allows each pair to
            // appear only once.
            modelBuilder.Entity("Ogham.Domain.Entities.EpisodeInsight", b =>
                {
                    b.Property<Guid>("EpisodeId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InsightId")
                        .HasColumnType("TEXT");

                    b.HasKey("EpisodeId", "InsightId");

                    // The composite key's leading column, EpisodeId, already serves lookups by
                    // episode. This separate index covers lookups that start from an insight.
                    b.HasIndex("InsightId");

                    b.ToTable("EpisodeInsights", (string)null);
                });

            // Links an episode to a tag. As with EpisodeInsight, the separate TagId index covers
            // lookups that start from the tag side.
            modelBuilder.Entity("Ogham.Domain.Entities.EpisodeTag", b =>
                {
                    b.Property<Guid>("EpisodeId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TagId")
                        .HasColumnType("TEXT");

                    b.HasKey("EpisodeId", "TagId");

                    b.HasIndex("TagId");

                    b.ToTable("EpisodeTags", (string)null);
                });

            modelBuilder.Entity("Ogham.Domain.Entities.Insight", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<int>("AccessCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Confidence and RelevanceScore are stored as REAL. RelevanceScore is indexed,
                    // but Confidence is not.
                    b.Property<float>("Confidence")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // Matches the column added to Insights in Up.
                    b.Property<string>("Embedding")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastAccessedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Recommendation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<float>("RelevanceScore")
                        .HasColumnType("REAL");

                    b.Property<string>("SituationPattern")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Category");

                    b.HasIndex("RelevanceScore");

                    b.HasIndex("Status");

                    b.ToTable("Insights", (string)null);
                });

            // Audit rows point at an insight through InsightId. They are indexed by insight and by
            // OccurredAt so that one insight's entries, or a time range, can be found without a
            // scan.
            modelBuilder.Entity("Ogham.Domain.Entities.InsightAuditLog", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("Comment")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InsightId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("OccurredAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("InsightId");

                    b.HasIndex("OccurredAt");

                    b.ToTable("InsightAuditLogs", (string)null);
                });

            modelBuilder.Entity("Ogham.Domain.Entities.InsightTag", b =>
                {
                    b.Property<Guid>("InsightId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TagId")
                        .HasColumnType("TEXT");

                    b.HasKey("InsightId", "TagId");

                    b.HasIndex("TagId");

                    b.ToTable("InsightTags", (string)null);
                });

            // Feedback rows reference an insight through InsightId. The Rating column is required,
            // while ClientSystemName and Comment are optional.
            modelBuilder.Entity("Ogham.Domain.Entities.InsightUsageFeedback", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientSystemName")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("Comment")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InsightId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Rating")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("InsightId");

                    b.ToTable("InsightUsageFeedbacks", (string)null);
                });

            // KeyHash is required, limited to 64 characters in the model, and covered by a unique
            // index. Two tokens therefore cannot share a hash, and inserting a duplicate fails at
            // the database.
            modelBuilder.Entity("Ogham.Domain.Entities.PersonalAccessToken", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("KeyHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastUsedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Scopes")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique index: a second row with the same KeyHash is rejected by SQLite.
                    b.HasIndex("KeyHash")
                        .IsUnique();

                    b.ToTable("PersonalAccessTokens", (string)null);
                });

            // HalfLifeDays is a nullable INTEGER, so a tag may have no value for it.
            modelBuilder.Entity("Ogham.Domain.Entities.Tag", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<int?>("HalfLifeDays")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Tag values must be distinct. Inserting a tag whose Value already exists
                    // fails.
                    b.HasIndex("Value")
                        .IsUnique();

                    b.ToTable("Tags", (string)null);
                });

            // Relationships are declared after all entity types. With cascade delete, removing an
            // episode or an insight also removes its EpisodeInsights rows, but not the entity on
            // the other side of the link.
            modelBuilder.Entity("Ogham.Domain.Entities.EpisodeInsight", b =>
                {
                    b.HasOne("Ogham.Domain.Entities.Episode", "Episode")
                        .WithMany("EpisodeInsights")
                        .HasForeignKey("EpisodeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Ogham.Domain.Entities.Insight", "Insight")
                        .WithMany("EpisodeInsights")
                        .HasForeignKey("InsightId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Episode");

                    b.Navigation("Insight");
                });

            // Deleting an episode or a tag cascades only to the EpisodeTags rows that link them.
            modelBuilder.Entity("Ogham.Domain.Entities.EpisodeTag", b =>
                {
                    b.HasOne("Ogham.Domain.Entities.Episode", "Episode")
                        .WithMany("EpisodeTags")
                        .HasForeignKey("EpisodeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Ogham.Domain.Entities.Tag", "Tag")
                        .WithMany("EpisodeTags")
                        .HasForeignKey("TagId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Episode");

                    b.Navigation("Tag");
                });

            // Deleting an insight removes all of its audit log rows with it.
            modelBuilder.Entity("Ogham.Domain.Entities.InsightAuditLog", b =>
                {
                    b.HasOne("Ogham.Domain.Entities.Insight", "Insight")
                        .WithMany("AuditLogs")
                        .HasForeignKey("InsightId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Insight");
                });

            // Removing an insight or a tag deletes the InsightTags rows that reference it.
            modelBuilder.Entity("Ogham.Domain.Entities.InsightTag", b =>
                {
                    b.HasOne("Ogham.Domain.Entities.Insight", "Insight")
                        .WithMany("InsightTags")
                        .HasForeignKey("InsightId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Ogham.Domain.Entities.Tag", "Tag")
                        .WithMany("InsightTags")
                        .HasForeignKey("TagId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Insight");

                    b.Navigation("Tag");
                });

            // Usage feedback rows go away when the insight they reference is deleted.
            modelBuilder.Entity("Ogham.Domain.Entities.InsightUsageFeedback", b =>
                {
                    b.HasOne("Ogham.Domain.Entities.Insight", "Insight")
                        .WithMany("UsageFeedbacks")
                        .HasForeignKey("InsightId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Insight");
                });

            // Declares the collection navigations on Episode, which are the inverse ends of the
            // relationships set up above.
            modelBuilder.Entity("Ogham.Domain.Entities.Episode", b =>
                {
                    b.Navigation("EpisodeInsights");

                    b.Navigation("EpisodeTags");
                });

            // Insight is the principal of four relationships, and each one gets its collection
            // navigation here.
            modelBuilder.Entity("Ogham.Domain.Entities.Insight", b =>
                {
                    b.Navigation("AuditLogs");

                    b.Navigation("EpisodeInsights");

                    b.Navigation("InsightTags");

                    b.Navigation("UsageFeedbacks");
                });

            // Tag is referenced from both EpisodeTags and InsightTags, so both collections are
            // registered.
            modelBuilder.Entity("Ogham.Domain.Entities.Tag", b =>
                {
                    b.Navigation("EpisodeTags");

                    b.Navigation("InsightTags");
                });
        }
    }
}

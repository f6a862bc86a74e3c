/*
 * Describes, for the SQLite provider, the whole EF Core model that the migrations tooling compares
 * with the live DbContext model when a new migration is added; the difference becomes that
 * migration's schema operations. BuildModel first gives each entity its columns, key, indexes and
 * table. It then revisits the dependent entities to attach their foreign keys and delete rules.
 * Last, it lists the collection navigations on the principal entities. Entities are named by
 * string, not by CLR type, so this model does not depend on the domain classes compiling. A hand
 * edit here changes what the next migration assumes already exists in the database.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Ogham.Infrastructure.Persistence;

#nullable disable

namespace Ogham.Infrastructure.Migrations.SQLite
{
    [DbContext(typeof(SqliteDbContext))]
    partial class SqliteDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Builds an in-memory model only and runs no SQL. Repeated Entity calls with the same name
        /// configure one entity, which lets the relationship and navigation blocks further down
        /// extend the entities declared first.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Metadata for the tooling only; it adds no table, column or constraint.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.7");

            // Guid and DateTime map to TEXT because SQLite has no native types for them. With
            // nullable reference types disabled, a string property is nullable unless IsRequired
            // marks it NOT NULL. Non-nullable value types such as Guid and DateTime are NOT NULL
            // even without IsRequired.
            modelBuilder.Entity("Ogham.Domain.Entities.Episode", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // SQLite does not enforce a declared length on a TEXT column, so a
                    // 300-character AgentId would still be stored whole. The length stays in the
                    // model and affects what future migrations compare.
                    b.Property<string>("AgentId")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("AgentType")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientInstanceId")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // The only required string column outside the decision, situation and status
                    // fields, and also indexed below, so every episode carries the name of the
                    // system that recorded it.
                    b.Property<string>("ClientSystemName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientSystemVersion")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // The SQLite provider stores DateTime as text, so the CreatedAt index orders
                    // by that text form. For the provider's default format this matches
                    // chronological order.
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

                    // No length is declared, so this column accepts text of any size.
                    b.Property<string>("Embedding")
                        .HasColumnType("TEXT");

                    b.Property<string>("EscalationType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("HumanFeedbackComment")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("HumanFeedbackRating")
                        .HasColumnType("TEXT");

                    b.Property<string>("HumanFeedbackReviewer")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // DateTime? gives a nullable column, so an episode without feedback keeps NULL
                    // here rather than a default date.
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

                    // PatId is a plain nullable column for Episode: no relationship is configured
                    // for it, so deleting a PersonalAccessToken leaves these values as they were,
                    // unlike QueryLog.PatId further down.
                    b.Property<Guid?>("PatId")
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

                    b.HasKey("Id");

                    // These three indexes are not unique, so many episodes may share a client
                    // name, timestamp or distillation status. They serve filtering and sorting on
                    // those columns.
                    b.HasIndex("ClientSystemName");

                    b.HasIndex("CreatedAt");

                    b.HasIndex("DistillationStatus");

                    b.ToTable("Episodes");
                });

            // Join table between Episode and Insight with no columns of its own. The composite key
            // lets each pair appear once, so inserting the same EpisodeId and InsightId twice
            // fails.
            modelBuilder.Entity("Ogham.Domain.Entities.EpisodeInsight", b =>
                {
                    b.Property<Guid>("EpisodeId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InsightId")
                        .HasColumnType("TEXT");

                    b.HasKey("EpisodeId", "InsightId");

                    // The composite key's leading column already serves lookups by EpisodeId. Only
                    // InsightId needs its own index, for the reverse lookup of every episode
                    // linked to one insight.
                    b.HasIndex("InsightId");

                    b.ToTable("EpisodeInsights");
                });

            // Join table between Episode and Tag, keyed the same way so an episode holds a given
            // tag at most once.
            modelBuilder.Entity("Ogham.Domain.Entities.EpisodeTag", b =>
                {
                    b.Property<Guid>("EpisodeId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TagId")
                        .HasColumnType("TEXT");

                    b.HasKey("EpisodeId", "TagId");

                    // Indexes the second key column only, because the key's leading EpisodeId
                    // column already covers lookups from the episode side.
                    b.HasIndex("TagId");

                    b.ToTable("EpisodeTags");
                });

            // Here int maps to INTEGER and float to REAL, SQLite's integer and floating storage
            // classes.
            modelBuilder.Entity("Ogham.Domain.Entities.Insight", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<int>("AccessCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<float>("Confidence")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Embedding")
                        .HasColumnType("TEXT");

                    // Keywords is capped at 2048 only in the model; SQLite stores longer text
                    // unchanged.
                    b.Property<string>("Keywords")
                        .HasMaxLength(2048)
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

                    // The RelevanceScore index is non-unique and lets queries filter or order by
                    // score without scanning the table.
                    b.HasIndex("RelevanceScore");

                    b.HasIndex("Status");

                    b.ToTable("Insights");
                });

            // Audit entries belong to one Insight through InsightId. The index on OccurredAt
            // orders an insight's history by time.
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

                    b.ToTable("InsightAuditLogs");
                });

            // Join table between Insight and Tag, mirroring EpisodeTag with a composite key and a
            // reverse index on TagId.
            modelBuilder.Entity("Ogham.Domain.Entities.InsightTag", b =>
                {
                    b.Property<Guid>("InsightId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TagId")
                        .HasColumnType("TEXT");

                    b.HasKey("InsightId", "TagId");

                    b.HasIndex("TagId");

                    b.ToTable("InsightTags");
                });

            // QueryLogId and PatId are plain nullable columns for this entity, with no
            // relationship configured. Deleting a QueryLog or a token therefore does not touch
            // feedback rows, while deleting the Insight does, through the cascade set up further
            // down.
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

                    b.Property<Guid?>("PatId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("QueryLogId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Rating")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("InsightId");

                    b.ToTable("InsightUsageFeedbacks");
                });

            // ExpiresAt, LastUsedAt and RevokedAt are nullable, so NULL means the token has no
            // expiry, has not been used, or has not been revoked.
            modelBuilder.Entity("Ogham.Domain.Entities.PersonalAccessToken", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT");

                    // With ValueGeneratedOnAdd and a database default, EF Core treats the CLR
                    // default false as unset and leaves the column out of the INSERT. A new token
                    // saved with false is therefore stored as true; an update after insert writes
                    // false normally.
                    b.Property<bool>("FairUseApplies")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // Required and capped at 64 characters in the model. The unique index below
                    // makes a second token with the same KeyHash fail on insert.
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

                    // Scopes is required but has no length limit, so it holds whatever text the
                    // token's scope list is written as.
                    b.Property<string>("Scopes")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KeyHash")
                        .IsUnique();

                    b.ToTable("PersonalAccessTokens");
                });

            // Counts and latencies are INTEGER. EmbeddingLatencyMs and RequestedLimit are
            // nullable, so NULL records an absent value rather than zero.
            modelBuilder.Entity("Ogham.Domain.Entities.QueryLog", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<int>("CandidateCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientInstanceId")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientSystemName")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<int?>("EmbeddingLatencyMs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FilterCategory")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("FilterStatus")
                        .HasColumnType("TEXT");

                    b.Property<string>("FilterTags")
                        .HasColumnType("TEXT");

                    b.Property<float?>("MinEffectiveScore")
                        .HasColumnType("REAL");

                    // Mode is required and capped at 16 characters in the model, a cap SQLite
                    // itself does not enforce.
                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    // Unlike the PatId columns above, this one is indexed and backed by a foreign
                    // key to PersonalAccessToken, set up in the relationship block further down.
                    b.Property<Guid?>("PatId")
                        .HasColumnType("TEXT");

                    b.Property<int>("PendingOutcomesCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("RequestedLimit")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ReturnedCount")
                        .HasColumnType("INTEGER");

                    // Required TEXT with no length limit, so a query log always has a value here,
                    // even when ReturnedCount is zero.
                    b.Property<string>("ReturnedInsights")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Situation")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("Timestamp")
                        .HasColumnType("TEXT");

                    b.Property<int>("TotalLatencyMs")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ClientSystemName");

                    b.HasIndex("PatId");

                    b.HasIndex("Timestamp");

                    b.ToTable("QueryLogs");
                });

            // HalfLifeDays is nullable, so a tag can have no half-life at all, distinct from a
            // value of zero.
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

                    // The unique index makes a duplicate Value fail on insert. SQLite's default
                    // BINARY collation compares case-sensitively, so "Alpha" and "alpha" can both
                    // exist.
                    b.HasIndex("Value")
                        .IsUnique();

                    b.ToTable("Tags");
                });

            // Both sides of the link are required with cascade delete, so removing an Episode or
            // an Insight also removes every EpisodeInsights row that refers to it.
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

                    // The reference navigations let EF Core attach the loaded Episode and Insight
                    // objects to the join entity.
                    b.Navigation("Episode");

                    b.Navigation("Insight");
                });

            // Deleting an Episode or a Tag cascades to its EpisodeTags rows, so no join row
            // outlives either side.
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

            // Cascade delete means removing an Insight also removes its entire audit history.
            modelBuilder.Entity("Ogham.Domain.Entities.InsightAuditLog", b =>
                {
                    b.HasOne("Ogham.Domain.Entities.Insight", "Insight")
                        .WithMany("AuditLogs")
                        .HasForeignKey("InsightId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Insight");
                });

            // Deleting an Insight or a Tag removes the InsightTags rows that link them, in the
            // same way as EpisodeTag.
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

            // Usage feedback cannot exist without its Insight; deleting the insight deletes the
            // feedback rows too.
            modelBuilder.Entity("Ogham.Domain.Entities.InsightUsageFeedback", b =>
                {
                    b.HasOne("Ogham.Domain.Entities.Insight", "Insight")
                        .WithMany("UsageFeedbacks")
                        .HasForeignKey("InsightId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Insight");
                });

            modelBuilder.Entity("Ogham.Domain.Entities.QueryLog", b =>
                {
                    // This relationship is optional, with no IsRequired and a nullable PatId, and
                    // uses SetNull. Deleting a token keeps its query logs and clears their PatId.
                    // WithMany has no argument, so PersonalAccessToken exposes no collection back
                    // to its logs.
                    b.HasOne("Ogham.Domain.Entities.PersonalAccessToken", "Pat")
                        .WithMany()
                        .HasForeignKey("PatId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Pat");
                });

            // The principal side needs only its collection navigations here, because the foreign
            // keys and delete rules are already defined from the dependent entities above.
            modelBuilder.Entity("Ogham.Domain.Entities.Episode", b =>
                {
                    b.Navigation("EpisodeInsights");

                    b.Navigation("EpisodeTags");
                });

            // Insight is the principal for four dependents, so deleting one insight cascades into
            // all four of these collections' tables.
            modelBuilder.Entity("Ogham.Domain.Entities.Insight", b =>
                {
                    b.Navigation("AuditLogs");

                    b.Navigation("EpisodeInsights");

                    b.Navigation("InsightTags");

                    b.Navigation("UsageFeedbacks");
                });

            // Tag is the principal of both join tables, so deleting a tag detaches it from every
            // episode and insight by removing those join rows.
            modelBuilder.Entity("Ogham.Domain.Entities.Tag", b =>
                {
                    b.Navigation("EpisodeTags");

                    b.Navigation("InsightTags");
                });
#pragma warning restore 612, 618
        }
    }
}

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Ogham.Infrastructure.Persistence;

#nullable disable

namespace Ogham.Infrastructure.Migrations.SQLite
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260604095003_AddInsightKeywords")]
    partial class AddInsightKeywords
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.7");

            modelBuilder.Entity("Ogham.Domain.Entities.Episode", b =>
                {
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

                    b.HasIndex("ClientSystemName");

                    b.HasIndex("CreatedAt");

                    b.HasIndex("DistillationStatus");

                    b.ToTable("Episodes", (string)null);
                });

            modelBuilder.Entity("Ogham.Domain.Entities.EpisodeInsight", b =>
                {
                    b.Property<Guid>("EpisodeId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InsightId")
                        .HasColumnType("TEXT");

                    b.HasKey("EpisodeId", "InsightId");

                    b.HasIndex("InsightId");

                    b.ToTable("EpisodeInsights", (string)null);
                });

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

                    b.Property<float>("Confidence")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Embedding")
                        .HasColumnType("TEXT");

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

                    b.HasIndex("RelevanceScore");

                    b.HasIndex("Status");

                    b.ToTable("Insights", (string)null);
                });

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

                    b.ToTable("InsightUsageFeedbacks", (string)null);
                });

            modelBuilder.Entity("Ogham.Domain.Entities.PersonalAccessToken", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("FairUseApplies")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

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

                    b.HasIndex("KeyHash")
                        .IsUnique();

                    b.ToTable("PersonalAccessTokens", (string)null);
                });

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

                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PatId")
                        .HasColumnType("TEXT");

                    b.Property<int>("PendingOutcomesCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("RequestedLimit")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ReturnedCount")
                        .HasColumnType("INTEGER");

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

                    b.ToTable("QueryLogs", (string)null);
                });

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

                    b.HasIndex("Value")
                        .IsUnique();

                    b.ToTable("Tags", (string)null);
                });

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

            modelBuilder.Entity("Ogham.Domain.Entities.InsightAuditLog", b =>
                {
                    b.HasOne("Ogham.Domain.Entities.Insight", "Insight")
                        .WithMany("AuditLogs")
                        .HasForeignKey("InsightId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Insight");
                });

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
                    b.HasOne("Ogham.Domain.Entities.PersonalAccessToken", "Pat")
                        .WithMany()
                        .HasForeignKey("PatId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Pat");
                });

            modelBuilder.Entity("Ogham.Domain.Entities.Episode", b =>
                {
                    b.Navigation("EpisodeInsights");

                    b.Navigation("EpisodeTags");
                });

            modelBuilder.Entity("Ogham.Domain.Entities.Insight", b =>
                {
                    b.Navigation("AuditLogs");

                    b.Navigation("EpisodeInsights");

                    b.Navigation("InsightTags");

                    b.Navigation("UsageFeedbacks");
                });

            modelBuilder.Entity("Ogham.Domain.Entities.Tag", b =>
                {
                    b.Navigation("EpisodeTags");

                    b.Navigation("InsightTags");
                });
#pragma warning restore 612, 618
        }
    }
}

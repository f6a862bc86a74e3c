/*
 * Drives the Application services against a real migrated SQLite database, one per test, covering
 * episode intake, tag normalisation, insight validation and decay, feedback, personal access
 * tokens, contributor scoring and fair use, querying, query-log reports and reindexing. Services
 * are built over the shared context `_store.Db`, and seeding helpers write rows straight into that
 * same context. Assertions read back through `_store.Fresh()` contexts, so they see what was saved
 * rather than objects the writing context still tracks. Tests that switch on fair use change the
 * per-test `_config`, which is read by every service built from it.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Ogham.Application.Commands;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;
using Ogham.Application.Results;
using Ogham.Application.Services;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;
using Ogham.Infrastructure.LlmAdapters;

namespace Ogham.Tests;

/// <summary>
/// The rules the jobs rest on, through the Application services on a migrated SQLite context.
/// </summary>
public class ServiceRulesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own empty
    /// in-memory database and its own default config.
    /// </summary>
    private readonly SqliteStore _store = new();
    private readonly OghamConfig _config = new();

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// Fills every required episode field with fixed values; only the reasoning and the tags vary,
    /// which is what the completeness rules look at.
    /// </summary>
    private static SubmitEpisodeCommand Episode(string reasoning, params string[] tags) => new(
        "sys", "1", "i", "wf", "goal", "phase", "a", "agent", "step", "task", "situation", [], "option", reasoning,
        EscalationType.Autonomous, new Ogham.Domain.ValueObjects.DebateTrace(), [.. tags]);

    /// <summary>
    /// Each call builds its own MemoryCache, so a new service never sees scores cached by an
    /// earlier one; tests that check caching must reuse one instance.
    /// </summary>
    private ContributorScoreService Scores() => new(_store.Db, new MemoryCache(new MemoryCacheOptions()), _config);

    /// <summary>
    /// Translation goes through the no-op LLM client, so query text reaches the embedder unchanged.
    /// </summary>
    private QueryService Queries(IEmbeddingClient embedder) => new(_store.Db, embedder, new InsightService(_store.Db, _config),
        Scores(), new LlmTranslationService(new NoOpLlmClient()), _config, NullLogger<QueryService>.Instance);

    private static QueryCommand Query(string situation, Guid? patId = null, bool fairUse = true) =>
        new(situation, "client", "i", null!, null, null!, null, 5, null, patId, fairUse);

    private Guid AddPat(bool fairUse = true, DateTime? revokedAt = null)
    {
        var id = Guid.NewGuid();
        // The key hash is only the id in hex, which keeps it unique; these tokens are never
        // authenticated, only linked to logs and episodes.
        _store.Db.PersonalAccessTokens.Add(new PersonalAccessToken
            { Id = id, Name = "p", KeyHash = id.ToString("N"), Scopes = "x", FairUseApplies = fairUse, RevokedAt = revokedAt });
        _store.Db.SaveChanges();
        return id;
    }

    private QueryLog AddLog(DateTime at, string client, string? tag = null, Guid? insightId = null, Guid? patId = null)
    {
        // ReturnedCount is fixed at 2 whatever the insight link, and a log links at most one
        // insight.
        var log = new QueryLog
        {
            Id = Guid.NewGuid(), Timestamp = at, ClientSystemName = client, Situation = "s", Mode = "text", PatId = patId,
            FilterTags = tag is null ? null : [tag], ReturnedCount = 2,
            ReturnedInsights = insightId is null ? [] : [new QueryLogInsight { InsightId = insightId.Value, FinalScore = 0.5f }],
        };
        _store.Db.QueryLogs.Add(log);
        _store.Db.SaveChanges();
        return log;
    }

    [Fact]
    public async Task A_cancelled_translation_is_passed_on_and_the_input_is_translated_next_time()
    {
        const string german = "Wie soll ich die Verbindung zur Datenbank wiederholen?";
        var translation = new LlmTranslationService(new ScriptedLlm("How should I retry the database connection?"));
        // The token is already cancelled, so the scripted client throws before recording a prompt.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => translation.NormalizeToEnglishAsync(german, new CancellationToken(true)));
        // The same input is expected to reach the LLM again; had the cancelled attempt stored a
        // result for this text, this call would not return the reply.
        Assert.Equal("How should I retry the database connection?", await translation.NormalizeToEnglishAsync(german));
    }

    [Fact]
    public async Task Episode_is_complete_only_with_situation_decision_reasoning_and_a_usable_tag()
    {
        var service = new EpisodeService(_store.Db);
        Assert.Equal(EpisodeQuality.Complete, (await service.SubmitAsync(Episode("why", "t"))).Quality);
        // Reasoning of only whitespace counts as missing.
        Assert.Equal(EpisodeQuality.Incomplete, (await service.SubmitAsync(Episode(" ", "t"))).Quality);
        // Tags that are blank or whitespace are not usable, so this otherwise complete episode is
        // incomplete.
        var untagged = await service.SubmitAsync(Episode("why", " ", ""));
        Assert.Equal(EpisodeQuality.Incomplete, untagged.Quality);
        // Incomplete episodes are still stored with a pending distillation status rather than
        // being dropped.
        Assert.Equal(DistillationStatus.Pending, (await _store.Fresh().Episodes.FindAsync(untagged.EpisodeId))!.DistillationStatus);
    }

    [Fact]
    public async Task Tags_are_trimmed_lowercased_deduplicated_and_shared_by_episodes_and_insights()
    {
        // The three spellings collapse to the single tag "billing".
        await new EpisodeService(_store.Db).SubmitAsync(Episode("why", " Billing ", "billing", "BILLING"));
        // The 1.4 confidence is expected to be stored as 1, and "billing " must reuse the tag the
        // episode created.
        var insight = await new InsightService(_store.Db, _config).CreateAsync(
            new CreateInsightCommand(InsightCategory.Tactical, "p", "r", 1.4f, ["billing ", "Api"], "admin"));

        using var read = _store.Fresh();
        // Only two tag rows exist in all: "billing" shared by the episode and the insight, and
        // "api".
        Assert.Equal(["api", "billing"], read.Tags.OrderBy(t => t.Value).Select(t => t.Value));
        Assert.Equal(1f, insight.Confidence);
        Assert.Equal(2, read.InsightTags.Count(it => it.InsightId == insight.Id));
    }

    [Fact]
    public async Task Tag_service_normalises_and_refuses_a_clashing_rename_or_deleting_a_tag_in_use()
    {
        var tags = new TagService(_store.Db);
        var build = await tags.UpsertAsync(" Build ", 5);
        // Upserting a differently cased value finds the same tag, and the null half-life
        // overwrites the earlier 5 on that tracked entity.
        Assert.Equal(build.Id, (await tags.UpsertAsync("BUILD", null)).Id);
        Assert.Null(build.HalfLifeDays);

        // AddInsight makes "deploy" a tag in use by an insight.
        var used = _store.AddInsight("p", tags: "deploy").InsightTags.Single().Tag;
        // Renaming to " Deploy" normalises to the existing "deploy", so the rename is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tags.UpdateAsync(build.Id, " Deploy", null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => tags.DeleteAsync(used.Id));
        // Deleting an unused tag succeeds and reports true.
        Assert.True(await tags.DeleteAsync(build.Id));
    }

    [Fact]
    public async Task Validation_raises_confidence_records_a_correction_and_invalidation_keeps_the_reason()
    {
        var service = new InsightService(_store.Db, _config);
        var insight = _store.AddInsight("p", status: InsightStatus.Proposed, confidence: 0.9f);

        // Validation replaces the recommendation with the supplied text and raises the 0.9
        // confidence to 1.
        await service.ValidateAsync(insight.Id, new ValidateInsightCommand("better advice", "alice"));
        Assert.Equal((InsightStatus.Validated, 1f, "better advice"), (insight.Status, insight.Confidence, insight.Recommendation));
        await service.InvalidateAsync(insight.Id, new InvalidateInsightCommand("bob", "wrong"));

        using var read = _store.Fresh();
        Assert.Equal(InsightStatus.Invalidated, read.Insights.Single().Status);
        // The changed recommendation is logged as a correction without a comment, and the
        // invalidation keeps its reason as the comment.
        Assert.Equal([(AuditAction.Corrected, null), (AuditAction.Invalidated, "wrong")],
            read.InsightAuditLogs.OrderBy(a => a.OccurredAt).AsEnumerable().Select(a => (a.Action, a.Comment)));
        // Validating an unknown id returns null rather than throwing.
        Assert.Null(await service.ValidateAsync(Guid.NewGuid(), new ValidateInsightCommand(null, "x")));
    }

    [Fact]
    public async Task An_insight_past_its_tag_half_life_fades_and_use_brings_it_back()
    {
        var service = new InsightService(_store.Db, _config);
        // AddInsight gives each new tag a 10-day half-life, so at 100 days old the insight is ten
        // half-lives past creation.
        var insight = _store.AddInsight("p", status: InsightStatus.Proposed, ageDays: 100, tags: "short-lived");

        await service.ValidateAsync(insight.Id, new ValidateInsightCommand(null, "alice"));
        Assert.Equal(InsightStatus.Fading, insight.Status);
        // Validation recalculates relevance first, and a score this low leaves the insight in the
        // fading status instead of validated.
        Assert.True(insight.RelevanceScore < 0.01f);

        // Ten accesses push the recalculated relevance to 1, which brings the status back from
        // fading to validated.
        insight.AccessCount = 10;
        await service.RecalculateRelevanceScoreAsync(insight);
        Assert.Equal((InsightStatus.Validated, 1f), (insight.Status, insight.RelevanceScore));
    }

    [Fact]
    public async Task Feedback_moves_confidence_and_counts_in_the_recalculated_relevance()
    {
        var service = new FeedbackService(_store.Db, new InsightService(_store.Db, _config), _config);
        var insight = _store.AddInsight("p", confidence: 0.5f, ageDays: 730);

        // Feedback on a known insight returns true; an unknown id returns false and writes
        // nothing.
        Assert.True(await service.SubmitFeedbackAsync(insight.Id, new SubmitFeedbackCommand(UsageFeedbackRating.Helpful, "c", "ok")));
        Assert.False(await service.SubmitFeedbackAsync(Guid.NewGuid(), new SubmitFeedbackCommand(UsageFeedbackRating.Helpful, "c", null)));

        using var read = _store.Fresh();
        var stored = read.Insights.Single();
        // One helpful rating moves the 0.5 confidence to 0.52, and relevance for the 730-day-old
        // insight is recalculated with the feedback counted, to about 0.55.
        Assert.Equal(0.52f, stored.Confidence, 4);
        Assert.Equal(0.55f, stored.RelevanceScore, 2);
        Assert.Equal(AuditAction.FeedbackReceived, read.InsightAuditLogs.Single().Action);
    }

    [Fact]
    public async Task Pat_creation_returns_the_key_once_and_stores_only_its_sha256()
    {
        var (token, key) = await new PatService(_store.Db).CreateAsync(
            new CreatePatCommand("ci", ["episodes:read", "episodes:read", "insights:query"], null, []));

        // 43 characters is the unpadded URL-safe base64 length of 32 bytes.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", key);
        var stored = _store.Fresh().PersonalAccessTokens.Single(p => p.Id == token.Id);
        // Only the lowercase hex SHA-256 of the UTF-8 key is stored, so the plain key exists only
        // in the creation result.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant(), stored.KeyHash);
        // Repeated scopes are dropped and the rest are stored comma-joined.
        Assert.Equal("episodes:read,insights:query", stored.Scopes);
    }

    [Fact]
    public async Task Pat_scopes_must_be_known_and_only_an_admin_grants_admin()
    {
        var service = new PatService(_store.Db);
        // The last argument holds the caller's scopes; an empty request fails even for an admin
        // caller.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync(new CreatePatCommand("x", [], null, ["admin"])));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync(new CreatePatCommand("x", ["root"], null, ["admin"])));
        // A known scope the caller cannot grant gives UnauthorizedAccessException rather than
        // ArgumentException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.CreateAsync(new CreatePatCommand("x", ["admin"], null, ["episodes:write"])));
        Assert.Equal("admin", (await service.CreateAsync(new CreatePatCommand("x", ["admin"], null, ["admin"]))).Token.Scopes);
    }

    [Fact]
    public async Task Contributor_score_weighs_activity_through_a_sigmoid_and_is_cached_until_invalidated()
    {
        var pat = AddPat();
        _store.AddEpisode("a", patId: pat, outcome: OutcomeResult.Success);
        _store.AddEpisode("b", EpisodeQuality.Incomplete, pat);
        // Only this log gets feedback below; the second log is a query without feedback and costs
        // 0.1.
        var answered = AddLog(DateTime.UtcNow, "c", patId: pat);
        AddLog(DateTime.UtcNow, "c", patId: pat);
        await new FeedbackService(_store.Db, new InsightService(_store.Db, _config), _config).SubmitFeedbackAsync(
            _store.AddInsight("p").Id, new SubmitFeedbackCommand(UsageFeedbackRating.Helpful, "c", null, pat, answered.Id));

        // 2 episodes + 0.5 complete + 0.5 outcome + 0.3 feedback - 0.1 query without feedback = 3.2
        var scores = Scores();
        // The expectation divides the 3.2 sum by ten before the logistic function, giving about
        // 0.579.
        var expected = (float)(1 / (1 + Math.Exp(-0.32)));
        Assert.Equal(expected, await scores.GetScoreAsync(pat), 4);
        _store.AddEpisode("c", patId: pat);
        // The new episode is not counted while the cached score stands.
        Assert.Equal(expected, await scores.GetScoreAsync(pat), 4);
        scores.InvalidateCache(pat);
        // After invalidation the extra episode is counted and the score rises.
        Assert.True(await scores.GetScoreAsync(pat) > expected);
    }

    [Fact]
    public async Task Contributor_status_is_exempt_then_grace_then_limited_below_the_threshold()
    {
        _config.FairUse.Enabled = true;
        _config.FairUse.GracePeriodQueries = 2;
        _config.FairUse.ContributorThreshold = 0.5f;
        // Builds a token with the given number of logged queries and incomplete episodes.
        Guid Pat(bool fairUse, int queries, int episodes = 0, DateTime? revoked = null)
        {
            var id = AddPat(fairUse, revoked);
            for (var i = 0; i < queries; i++) AddLog(DateTime.UtcNow, "c", patId: id);
            for (var i = 0; i < episodes; i++) _store.AddEpisode("e", EpisodeQuality.Incomplete, id);
            return id;
        }
        // With fair use off for the token it is exempt whatever its activity.
        var exempt = Pat(false, 5);
        // One query is under the two-query grace period.
        var grace = Pat(true, 1);
        // Past grace with no episodes, the two unanswered queries give a raw -0.2, about 0.495
        // after the same scaling as above, under the 0.5 threshold.
        var limited = Pat(true, 2);
        // One episode lifts the raw sum to 0.8, about 0.52 after scaling, which clears the
        // threshold.
        var full = Pat(true, 2, episodes: 1);
        // The revoked token is left out of the listing, which is why only four statuses come back.
        Pat(true, 0, revoked: DateTime.UtcNow);

        var status = (await Scores().GetAllAsync()).ToDictionary(s => s.PatId, s => s.CurrentStatus);
        Assert.Equal(4, status.Count);
        Assert.Equal([ContributorStatus.Exempt, ContributorStatus.GracePeriod, ContributorStatus.Limited, ContributorStatus.Full],
            new[] { exempt, grace, limited, full }.Select(id => status[id]));
        // With fair use off globally, even a token below the threshold is reported as full.
        _config.FairUse.Enabled = false;
        Assert.Equal(ContributorStatus.Full, (await Scores().GetAllAsync()).Single(s => s.PatId == limited).CurrentStatus);
    }

    [Fact]
    public async Task Query_ranks_eligible_insights_by_match_times_effective_score_and_logs_it()
    {
        var best = _store.AddInsight("cache", [1, 0]);
        // The same match with lower confidence ranks second.
        var weaker = _store.AddInsight("cache", [1, 0], confidence: 0.6f);
        // A proposed insight and one at confidence 0.4 are expected to be left out of the results.
        _store.AddInsight("cache", [1, 0], InsightStatus.Proposed);
        _store.AddInsight("cache", [1, 0], confidence: 0.4f);
        // An episode from the querying client with no outcome comes back as a pending outcome.
        var pending = _store.AddEpisode("open", client: "client");

        var result = await Queries(new BagEmbedder("cache", "deploy")).QueryAsync(Query("cache warm"));

        Assert.Equal([best.Id, weaker.Id], result.Insights.Select(i => i.InsightId));
        // The top result's expected final score is 0.675.
        Assert.Equal(0.6f * 1 + 0.3f * 0.25f, result.Insights[0].FinalScore, 4);
        Assert.Equal(pending.Id, result.PendingOutcomes.Single().EpisodeId);
        using var read = _store.Fresh();
        // Returning an insight counts as an access.
        Assert.Equal(1, read.Insights.Find(best.Id)!.AccessCount);
        var log = read.QueryLogs.Single(l => l.Id == result.QueryLogId);
        // The log records two candidates, so the excluded insights never became candidates.
        Assert.Equal((2, 2, "semantic"), (log.CandidateCount, log.ReturnedCount, log.Mode));
    }

    [Fact]
    public async Task Fair_use_cuts_results_for_a_low_scoring_token_past_its_grace_queries()
    {
        _config.FairUse.Enabled = true;
        _config.FairUse.GracePeriodQueries = 1;
        _config.FairUse.ContributorThreshold = 0.9f;
        // Three equal insights, so a full answer has three results and a limited one fewer.
        for (var i = 0; i < 3; i++)
            _store.AddInsight("cache", [1, 0]);
        var service = Queries(new BagEmbedder("cache"));
        var pat = AddPat();

        // The first query still falls in the one-query grace period, so the result carries no
        // fair-use information.
        var grace = await service.QueryAsync(Query("cache", pat));
        Assert.Equal((3, null), (grace.Insights.Count, grace.FairUse));
        // The first query's log ends the grace period, and with the high threshold the result is
        // cut to one insight and flagged as limited.
        var limited = await service.QueryAsync(Query("cache", pat));
        Assert.Equal((1, true), (limited.Insights.Count, limited.FairUse!.Limited));
        // A command with fair use off for the token skips the limit.
        Assert.Equal(3, (await service.QueryAsync(Query("cache", pat, fairUse: false))).Insights.Count);
    }

    [Fact]
    public async Task Episode_query_ranks_by_match_and_drops_those_below_the_minimum_relevance()
    {
        var close = _store.AddEpisode("cache stampede");
        _store.AddEpisode("cache");
        _store.AddEpisode("deploy");
        // Reindexing gives the stored episodes embeddings, since AddEpisode stores none.
        await new ReindexService(_store.Db, new BagEmbedder("cache", "stampede"), NullLogger<ReindexService>.Instance).ReindexAsync();

        // The 0.7 minimum relevance is expected to keep only the episode whose situation matches
        // both words.
        var result = await Queries(new BagEmbedder("cache", "stampede")).QueryEpisodesAsync(
            new QueryEpisodesCommand("cache stampede", "client", "i", null!, 5, 0.7f));

        Assert.Equal(close.Id, result.Episodes.Single().EpisodeId);
        // Episode queries are logged with their own mode.
        Assert.Equal("semantic-episode", _store.Fresh().QueryLogs.Single().Mode);
    }

    [Fact]
    public async Task Query_logs_filter_by_client_and_tag_before_counting_and_page_newest_first()
    {
        var now = DateTime.UtcNow;
        AddLog(now.AddMinutes(-2), "a", "x");
        var newest = AddLog(now, "a");
        AddLog(now, "b", "x");
        var service = new QueryLogService(_store.Db);

        // The tag filter matches "x" despite the case, and the total counts only the log matching
        // both client and tag.
        var (tagged, total) = await service.ListAsync(new QueryLogFilter("a", "X", null, null, 1, 1));
        Assert.Equal((1, 1), (total, tagged.Count));
        // Client "a" has two logs, and with paging newest first the single entry returned is the
        // latest.
        var (page, _) = await service.ListAsync(new QueryLogFilter("a", null, null, null, 0, 1));
        Assert.Equal(newest.Id, page.Single().Id);
    }

    [Fact]
    public async Task Heatmap_counts_queries_per_day_week_and_month_bucket()
    {
        var insight = _store.AddInsight("an insight");
        // All logs fall at the same time of day within one month, so bucket boundaries depend only
        // on the day.
        DateTime At(int day) => new(2026, 3, day, 10, 0, 0, DateTimeKind.Utc);
        AddLog(At(4), "a", "x", insight.Id);
        AddLog(At(5), "a", "x");
        AddLog(At(9), "b", "y", insight.Id);
        var service = new QueryLogService(_store.Db);
        Task<HeatmapResult> Map(string dimension, string granularity) =>
            service.GetHeatmapAsync(new HeatmapFilter(dimension, At(4).Date, At(10), granularity));

        var weeks = await Map("client", "week");
        // Week buckets are labelled by their starting date, so the logs on days 4 and 5 land in
        // the first bucket and day 9 in the second.
        Assert.Equal([At(1).Date, At(8).Date], weeks.Dates);
        Assert.Equal(["a:2,0", "b:0,1"], weeks.Series.Select(s => $"{s.Label}:{string.Join(",", s.Values)}"));
        var days = await Map("tag", "day");
        // The day range from day 4 to day 10 inclusive gives seven buckets, empty days included.
        Assert.Equal(7, days.Dates.Count);
        Assert.Equal([1, 1, 0, 0, 0, 0, 0], days.Series.Single(s => s.Label == "x").Values);
        // Only two logs reference the insight, so the single series counts 2 for the month and is
        // labelled with its situation pattern.
        var month = (await Map("insight", "month")).Series.Single();
        Assert.Equal("an insight", month.Label);
        Assert.Equal([2], month.Values);
    }

    [Fact]
    public async Task Reindex_embeds_what_lacks_a_vector_counts_failures_and_force_redoes_all()
    {
        // An episode that already has a vector is skipped unless forced.
        _store.AddEpisode("cache").Embedding = [9, 9];
        _store.AddEpisode("cache miss");
        // Embedding any text containing "boom" throws, giving one counted error.
        _store.AddEpisode("boom");
        _store.AddInsight("cache");
        var service = new ReindexService(_store.Db, new BagEmbedder("cache", "miss"), NullLogger<ReindexService>.Instance);

        var first = await service.ReindexAsync(force: false);
        // A failure on a single item is counted but leaves no error message.
        Assert.Equal((1, 1, 1, null), (first.EpisodesIndexed, first.InsightsIndexed, first.Errors, first.ErrorMessage));
        Assert.Equal([1f, 1f], _store.Fresh().Episodes.Single(e => e.Situation == "cache miss").Embedding!);
        var forced = await service.ReindexAsync(force: true);
        Assert.Equal((2, 1, 1), (forced.EpisodesIndexed, forced.InsightsIndexed, forced.Errors));
        // The forced pass replaces the old vector with the embedder's own.
        Assert.Equal([1f, 0f], _store.Fresh().Episodes.Single(e => e.Situation == "cache").Embedding!);
    }

    [Fact]
    public async Task Reindex_with_a_no_op_embedder_touches_nothing_and_says_why()
    {
        _store.AddEpisode("s");
        // Even a forced reindex with the no-op embedder indexes nothing and explains why in the
        // message.
        var result = await new ReindexService(_store.Db, new NoOpEmbeddingClient(), NullLogger<ReindexService>.Instance).ReindexAsync(true);

        Assert.Equal((0, 0), (result.EpisodesIndexed, result.InsightsIndexed));
        Assert.Contains("No-Op", result.ErrorMessage);
        Assert.Null(_store.Fresh().Episodes.Single().Embedding);
    }
}

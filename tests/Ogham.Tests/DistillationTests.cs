/*
 * Tests DistillationService on a fresh SQLite store per test, reading results back through a
 * separate context so the assertions see stored rows. The tests drive three paths. An episode
 * whose embedding matches a live insight confirms that insight without calling the LLM. Otherwise
 * the LLM's proposals are either merged into a close insight or saved as drafts.
 * QueueRedistillAsync and EpisodeService.UpdateAsync send episodes back to pending. Judging by the
 * asserted vectors, BagEmbedder turns text into one axis per known word, so "cache stampede"
 * becomes [1,0,0] and "request timeout" becomes [0,0,1].
 */
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Configuration;
using Ogham.Application.Services;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Tests;

/// <summary>
/// Distillation on a migrated SQLite context, with an embedder over the words cache, retry and
/// timeout and an LLM that gives a fixed reply.
/// </summary>
public class DistillationTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own database, and Dispose
    /// releases it.
    /// </summary>
    private readonly SqliteStore _store = new();
    /// <summary>
    /// The confidences asserted below, such as 0.5 rising to 0.55 and drafts starting at 0.3, are
    /// what the services produce with this default configuration.
    /// </summary>
    private readonly OghamConfig _config = new();

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// Builds a new ScriptedLlm and service on every call, so Prompts holds only this run's
    /// prompts; the LLM is returned so a test can check whether and how it was asked.
    /// </summary>
    private async Task<ScriptedLlm> Distil(Episode episode, string reply = "")
    {
        var llm = new ScriptedLlm(reply);
        await new DistillationService(_store.Db, llm, new BagEmbedder("cache", "retry", "timeout"),
            new InsightService(_store.Db, _config), _config).DistillAsync(episode);
        return llm;
    }

    /// <summary>
    /// The Tag is new and unsaved, so it is stored together with the episode on the next
    /// SaveChanges.
    /// </summary>
    private static EpisodeTag Tagged(string value) => new() { Tag = new Tag { Id = Guid.NewGuid(), Value = value } };

    [Fact]
    public async Task An_episode_close_to_an_insight_confirms_it_without_the_llm()
    {
        // The insight sits on the "cache" axis, the same vector the episode gets, so the episode
        // is close enough to confirm it.
        var insight = _store.AddInsight("cache", [1, 0, 0], confidence: 0.5f);
        var episode = _store.AddEpisode("cache stampede");

        // No prompt at all proves the LLM was skipped; the "[]" reply would add nothing even if it
        // were used.
        Assert.Empty((await Distil(episode, "[]")).Prompts);

        // A fresh context reads the database, not the entities still tracked by _store.Db.
        using var read = _store.Fresh();
        var stored = read.Insights.Include(i => i.EpisodeInsights).Single();
        // Confirmation lifts confidence from 0.5 to 0.55, compared to four decimal places.
        Assert.Equal(0.55f, stored.Confidence, 4);
        Assert.Equal(episode.Id, stored.EpisodeInsights.Single().EpisodeId);
        Assert.Equal(AuditAction.EpisodeAdded, read.InsightAuditLogs.Single(a => a.InsightId == insight.Id).Action);
        Assert.Equal([1f, 0f, 0f], read.Episodes.Single().Embedding!);
    }

    [Fact]
    public async Task A_generated_insight_close_to_an_existing_one_is_merged_into_it()
    {
        // The existing insight lies on the "retry" axis, while the episode below embeds on the
        // "timeout" axis, so no confirmation happens and the LLM is asked.
        var existing = _store.AddInsight("retry", [0, 1, 0], confidence: 0.5f);
        var episode = _store.AddEpisode("request timeout");

        // Both proposals mention retry only in their recommendation, yet both end up merged into
        // the existing insight rather than saved as drafts.
        var llm = await Distil(episode, """
            [{"situationPattern": "Transient failure", "recommendation": "retry later"},
             {"situationPattern": "Flaky upstream", "recommendation": "retry with backoff"}]
            """);

        Assert.Single(llm.Prompts);
        using var read = _store.Fresh();
        var stored = read.Insights.Include(i => i.EpisodeInsights).Single();
        // The id is unchanged, only one insight row exists, and its confidence ends at 0.55.
        Assert.Equal((existing.Id, 0.55f), (stored.Id, stored.Confidence));
        Assert.Equal(episode.Id, stored.EpisodeInsights.Single().EpisodeId);
    }

    [Fact]
    public async Task Otherwise_each_valid_proposal_becomes_a_draft_insight_with_the_episode_tags()
    {
        // The invalidated insight shares the "timeout" axis with both the episode and the new
        // draft, yet it is neither confirmed nor merged into.
        _store.AddInsight("timeout", [0, 0, 1], InsightStatus.Invalidated);
        var episode = _store.AddEpisode("request timeout");
        episode.EpisodeTags.Add(Tagged("network"));
        // The tag must be saved before distilling so it reaches the prompt as "Domain Tags:
        // network".
        _store.Db.SaveChanges();

        // The reply is wrapped in a json code fence, which the parser has to get past; the second
        // proposal has no recommendation and yields no insight.
        var llm = await Distil(episode, """
            ```json
            [{"situationPattern": "Slow upstream timeout", "recommendation": "set a deadline", "category": "strategic", "keywords": " http, 504 "},
             {"situationPattern": "no advice"}]
            ```
            """);

        Assert.Contains("Domain Tags: network", llm.Prompts.Single());
        using var read = _store.Fresh();
        var draft = read.Insights.Include(i => i.InsightTags).ThenInclude(t => t.Tag).Include(i => i.EpisodeInsights)
            .Single(i => i.Status != InsightStatus.Invalidated);
        // The draft is Proposed at confidence 0.3, the category "strategic" maps to Strategic, and
        // " http, 504 " is trimmed to "http, 504".
        Assert.Equal((InsightStatus.Proposed, InsightCategory.Strategic, 0.3f, "http, 504"),
            (draft.Status, draft.Category, draft.Confidence, draft.Keywords));
        Assert.Equal([0f, 0f, 1f], draft.Embedding!);
        Assert.Equal("network", draft.InsightTags.Single().Tag.Value);
        Assert.Equal(episode.Id, draft.EpisodeInsights.Single().EpisodeId);
        // Only the draft gets an audit entry, so the invalidated insight is left untouched.
        Assert.Equal(AuditAction.Created, read.InsightAuditLogs.Single().Action);
    }

    [Fact]
    public async Task An_incomplete_episode_only_gets_its_embedding()
    {
        var episode = _store.AddEpisode("request timeout", EpisodeQuality.Incomplete);

        // An Incomplete episode is never sent to the LLM, even though this reply holds a valid
        // proposal.
        Assert.Empty((await Distil(episode, """[{"situationPattern": "p", "recommendation": "r"}]""")).Prompts);

        using var read = _store.Fresh();
        Assert.Empty(read.Insights);
        Assert.NotNull(read.Episodes.Single().Embedding);
    }

    [Fact]
    public async Task Requeue_drops_the_old_links_of_the_episodes_found_and_sets_them_pending()
    {
        var insight = _store.AddInsight("cache", [1, 0, 0]);
        var episode = _store.AddEpisode("cache");
        var other = _store.AddEpisode("cache too");
        foreach (var e in new[] { episode, other })
        {
            e.DistillationStatus = DistillationStatus.Done;
            _store.Db.EpisodeInsights.Add(new EpisodeInsight { EpisodeId = e.Id, InsightId = insight.Id });
        }
        _store.Db.SaveChanges();

        // One existing id and one unknown id; the unknown one is simply not counted.
        var queued = await new DistillationService(_store.Db, new ScriptedLlm(""), new BagEmbedder(),
            new InsightService(_store.Db, _config), _config).QueueRedistillAsync([episode.Id, Guid.NewGuid()]);

        Assert.Equal(1, queued);
        using var read = _store.Fresh();
        // Only the requeued episode loses its link; the other episode's link and Done status stay.
        Assert.Equal(other.Id, read.EpisodeInsights.Single().EpisodeId);
        Assert.Equal(DistillationStatus.Pending, read.Episodes.Find(episode.Id)!.DistillationStatus);
        Assert.Equal(DistillationStatus.Done, read.Episodes.Find(other.Id)!.DistillationStatus);
    }

    [Fact]
    public async Task An_edited_linked_episode_is_distilled_again_into_one_link()
    {
        var insight = _store.AddInsight("cache", [1, 0, 0]);
        var episode = _store.AddEpisode("cache");
        episode.DistillationStatus = DistillationStatus.Done;
        _store.Db.EpisodeInsights.Add(new EpisodeInsight { EpisodeId = episode.Id, InsightId = insight.Id });
        _store.Db.SaveChanges();
        // Clearing the tracker makes UpdateAsync load the episode from the database instead of
        // reusing tracked instances.
        _store.Db.ChangeTracker.Clear();

        var edited = await new EpisodeService(_store.Db).UpdateAsync(episode.Id,
            new("client", "cache stampede", "chose", "because", EscalationType.Autonomous, ["infra"]));
        Assert.Equal(DistillationStatus.Pending, edited!.DistillationStatus);
        await Distil(edited);

        using var read = _store.Fresh();
        // Distilling the edited episode again confirms the same insight and leaves exactly one
        // link, not a duplicate.
        Assert.Equal(insight.Id, read.EpisodeInsights.Single().InsightId);
    }
    [Fact]
    public async Task An_edit_or_redistil_through_a_stale_tracked_copy_sends_the_stored_row_back_to_pending()
    {
        var insight = _store.AddInsight("cache", [1, 0, 0]);
        var episode = _store.AddEpisode("cache");
        var service = new DistillationService(_store.Db, new ScriptedLlm(""), new BagEmbedder("cache"),
            new InsightService(_store.Db, _config), _config);

        // Runs both ways of queueing in turn, each after another context has marked the row Done.
        foreach (var queue in new Func<Task>[]
        {
            () => new EpisodeService(_store.Db).UpdateAsync(episode.Id,
                new("client", "cache stampede", "chose", "because", EscalationType.Autonomous, [])),
            () => service.QueueRedistillAsync([episode.Id]),
        })
        {
            // This second context stands for another worker: it writes Done and a link while
            // _store.Db's tracked episode still holds the status from before that write.
            using (var worker = _store.Fresh())
            {
                worker.Episodes.Single().DistillationStatus = DistillationStatus.Done;
                worker.EpisodeInsights.Add(new EpisodeInsight { EpisodeId = episode.Id, InsightId = insight.Id });
                worker.SaveChanges();
            }
            await queue();

            using var read = _store.Fresh();
            // Whatever the tracked copy shows, the stored row must be back at Pending.
            Assert.Equal(DistillationStatus.Pending, read.Episodes.Single().DistillationStatus);
        }
    }
}

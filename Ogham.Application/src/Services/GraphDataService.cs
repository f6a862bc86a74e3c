/*
 * Builds node-and-edge graphs over insights, episodes and tags in three ways: around a recall
 * query, over the top-scored insights in the configured statuses, or one hop out from a single
 * node. A fourth method returns the same neighbours as a flat list. Each graph builder keeps a
 * node list and a parallel id set through AddNode, so repeated ids are dropped. Tag links are
 * gathered with CollectTags and only turned into tag nodes by EmitTagNodes once every source is
 * in. Cosine-similarity edges between insight embeddings can be overlaid, and EnforceMaxNodes runs
 * last so that edges to trimmed nodes are removed.
 */
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;
using Ogham.Application.Results;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Application.Services;

public sealed class GraphDataService : IGraphDataService
{
    /// <summary>
    /// Each insight proposes at most three neighbours. An edge is made if either side proposes it,
    /// so one insight can still end with more than three similarity edges.
    /// </summary>
    private const int SimilarityTopK = 3;
    /// <summary>
    /// Inclusive lower bound on the cosine score; a score of exactly 0.5 still gives an edge.
    /// </summary>
    private const float SimilarityThreshold = 0.5f;

    private readonly IQueryService _queryService;
    private readonly IOghamDb _db;
    /// <summary>
    /// Supplies the semantic and lexical weights for focus relevance and the status names used by
    /// the global graph.
    /// </summary>
    private readonly OghamConfig _config;

    public GraphDataService(IQueryService queryService, IOghamDb db, OghamConfig config)
    {
        _queryService = queryService;
        _db = db;
        _config = config;
    }

    /// <summary>
    /// The graph starts from a synthetic query node. It gets a relevance edge to each recalled
    /// insight and, when allowed, to each recalled episode. Insights are joined to episodes only
    /// through the recall's own links.
    /// </summary>
    public async Task<GraphDto> BuildFocusGraphAsync(string query, GraphOptions opts, CancellationToken ct = default)
    {
        // One flag covers both the request and the permission. It decides what recall returns and
        // whether the episode and link block runs, so provenance edges never appear without
        // episodes.
        bool includeEpisodes = opts.IncludeEpisodes && opts.CanReadEpisodes;

        var recall = await _queryService.RecallForGraphAsync(query, includeEpisodes, opts.Limit, ct: ct);

        var nodes = new List<GraphNode>();
        var edges = new List<GraphEdge>();
        var nodeIds = new HashSet<string>();
        var tagCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var tagEdges = new HashSet<(string source, string tag)>();

        // The fixed id cannot collide with a GUID string or a "tag:" id. Because it is added
        // first, EnforceMaxNodes keeps it whenever maxNodes is at least 1.
        string queryNodeId = "query";
        AddNode(nodes, nodeIds, new GraphNode(queryNodeId, "query", Shorten(query)));

        float semanticWeight = _config.Query.SemanticWeight;
        float lexicalWeight = _config.Query.LexicalWeight;

        // Insights
        foreach (var insight in recall.Insights)
        {
            string id = insight.InsightId.ToString();
            // The same combined value becomes the node score and the query edge weight.
            float relevance = Scoring.RelevanceScore(
                insight.SemanticSimilarity, insight.LexicalScore, semanticWeight, lexicalWeight);

            AddNode(nodes, nodeIds, new GraphNode(
                Id: id,
                Type: "insight",
                Label: Shorten(insight.SituationPattern),
                Score: relevance,
                Category: insight.Category.ToString(),
                Status: insight.Status.ToString(),
                Tags: insight.Tags,
                Quality: insight.EffectiveScore));

            // The edge carries the combined relevance plus the two raw component scores it came
            // from.
            edges.Add(new GraphEdge(queryNodeId, id, "relevance", relevance, insight.SemanticSimilarity, insight.LexicalScore));

            if (opts.IncludeTags)
                CollectTags(id, insight.Tags, tagEdges, tagCounts);
        }

        // Episodes + links
        if (includeEpisodes)
        {
            foreach (var ep in recall.Episodes)
            {
                string id = ep.EpisodeId.ToString();
                AddNode(nodes, nodeIds, new GraphNode(
                    Id: id,
                    Type: "episode",
                    Label: Shorten(ep.Situation),
                    Score: ep.RelevanceScore,
                    Tags: ep.Tags,
                    Quality: ep.QualityScore));

                edges.Add(new GraphEdge(queryNodeId, id, "relevance", ep.RelevanceScore, ep.Similarity, ep.LexicalScore));

                if (opts.IncludeTags)
                    CollectTags(id, ep.Tags, tagEdges, tagCounts);
            }

            foreach (var link in recall.Links)
            {
                string epId = link.EpisodeId.ToString();
                string insId = link.InsightId.ToString();
                // A link is drawn only when recall returned both ends, so no provenance edge
                // points at a missing node.
                if (nodeIds.Contains(epId) && nodeIds.Contains(insId))
                    edges.Add(new GraphEdge(insId, epId, "provenance", 0.5));
            }
        }

        // Tag nodes are emitted after every source has been collected, so each count is final.
        // They sit after insight and episode nodes in the list, so trimming drops them first.
        EmitTagNodes(nodes, edges, nodeIds, tagEdges, tagCounts);

        // Only recalled insights are compared; episodes never get similarity edges.
        if (opts.SimilarityOverlay)
            await AddSimilarityEdgesAsync(recall.Insights.Select(i => i.InsightId).ToList(), nodes, edges, nodeIds, ct);

        // The trim must come after all additions, since it also prunes edges whose ends were cut.
        EnforceMaxNodes(nodes, edges, opts.MaxNodes);

        return new GraphDto(nodes, edges);
    }

    public async Task<GraphDto> BuildGlobalGraphAsync(GraphOptions opts, CancellationToken ct = default)
    {
        // Enum.Parse throws on a name that is not an InsightStatus member, so a bad configured
        // status fails the whole call.
        var statusFilter = _config.Query.DefaultStatus
            .Select(s => Enum.Parse<InsightStatus>(s, ignoreCase: true))
            .ToList();

        // Ordering by RelevanceScore before Take keeps the highest-scored insights. Later episode
        // and tag nodes can still push the count past MaxNodes, which the final trim handles.
        var insights = await _db.Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Where(i => statusFilter.Contains(i.Status))
            .OrderByDescending(i => i.RelevanceScore)
            .Take(opts.MaxNodes)
            .ToListAsync(ct);

        var nodes = new List<GraphNode>();
        var edges = new List<GraphEdge>();
        var nodeIds = new HashSet<string>();
        var tagCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var tagEdges = new HashSet<(string source, string tag)>();

        foreach (var insight in insights)
        {
            string id = insight.Id.ToString();
            // This relies on the Include/ThenInclude above; without them the tag collections would
            // not be loaded.
            var tags = insight.InsightTags.Select(it => it.Tag.Value).ToList();

            // Unlike the focus graph, no Score or Quality is set here.
            AddNode(nodes, nodeIds, new GraphNode(
                Id: id,
                Type: "insight",
                Label: Shorten(insight.SituationPattern),
                Category: insight.Category.ToString(),
                Status: insight.Status.ToString(),
                Tags: tags));

            if (opts.IncludeTags)
                CollectTags(id, tags, tagEdges, tagCounts);
        }

        if (opts.IncludeEpisodes && opts.CanReadEpisodes)
        {
            var insightGuids = insights.Select(i => i.Id).ToList();
            // Every link to a selected insight is loaded. An episode linked to several insights
            // becomes one node but gets one provenance edge per link.
            var links = await _db.EpisodeInsights
                .Include(ei => ei.Episode).ThenInclude(e => e.EpisodeTags).ThenInclude(et => et.Tag)
                .Where(ei => insightGuids.Contains(ei.InsightId))
                .ToListAsync(ct);

            foreach (var link in links)
            {
                string epId = link.Episode.Id.ToString();
                string insId = link.InsightId.ToString();
                var epTags = link.Episode.EpisodeTags.Select(et => et.Tag.Value).ToList();

                AddNode(nodes, nodeIds, new GraphNode(
                    Id: epId,
                    Type: "episode",
                    Label: Shorten(link.Episode.Situation),
                    Tags: epTags));

                if (nodeIds.Contains(insId))
                    edges.Add(new GraphEdge(insId, epId, "provenance", 0.5));

                if (opts.IncludeTags)
                    CollectTags(epId, epTags, tagEdges, tagCounts);
            }
        }

        EmitTagNodes(nodes, edges, nodeIds, tagEdges, tagCounts);

        if (opts.SimilarityOverlay)
            await AddSimilarityEdgesAsync(insights.Select(i => i.Id).ToList(), nodes, edges, nodeIds, ct);

        EnforceMaxNodes(nodes, edges, opts.MaxNodes);

        return new GraphDto(nodes, edges);
    }

    /// <summary>
    /// Only the neighbours of the given node are returned; the node itself is not added. Edges
    /// refer to it by nodeId exactly as passed in.
    /// </summary>
    public async Task<GraphDto> ExpandNodeAsync(string nodeId, string nodeType, GraphOptions opts, CancellationToken ct = default)
    {
        var nodes = new List<GraphNode>();
        var edges = new List<GraphEdge>();
        var nodeIds = new HashSet<string>();

        // An unknown type, an unparseable GUID, or an insight without CanReadEpisodes matches no
        // case, and the result is an empty graph.
        switch (nodeType.ToLowerInvariant())
        {
            case "insight" when Guid.TryParse(nodeId, out var insightGuid) && opts.CanReadEpisodes:
            {
                var episodes = await _db.EpisodeInsights
                    .Include(ei => ei.Episode).ThenInclude(e => e.EpisodeTags).ThenInclude(et => et.Tag)
                    .Where(ei => ei.InsightId == insightGuid)
                    .ToListAsync(ct);

                foreach (var link in episodes)
                {
                    string epId = link.Episode.Id.ToString();
                    var tags = link.Episode.EpisodeTags.Select(et => et.Tag.Value).ToList();
                    AddNode(nodes, nodeIds, new GraphNode(epId, "episode", Shorten(link.Episode.Situation), Tags: tags));
                    edges.Add(new GraphEdge(nodeId, epId, "provenance", 0.5));
                }
                break;
            }
            case "tag":
            {
                // The "tag:" prefix that EmitTagNodes adds is stripped, ignoring case: "tag:rust"
                // and "rust" both look up "rust".
                string tagValue = nodeId.StartsWith("tag:", StringComparison.OrdinalIgnoreCase) ? nodeId[4..] : nodeId;

                var insightTags = await _db.InsightTags
                    .Include(it => it.Insight)
                    .Include(it => it.Tag)
                    .Where(it => it.Tag.Value == tagValue)
                    .ToListAsync(ct);

                foreach (var it in insightTags)
                {
                    string id = it.Insight.Id.ToString();
                    AddNode(nodes, nodeIds, new GraphNode(id, "insight", Shorten(it.Insight.SituationPattern),
                        Category: it.Insight.Category.ToString(), Status: it.Insight.Status.ToString()));
                    // The edge target is the caller's nodeId, so "rust" and "tag:rust" give
                    // different target ids for the same tag.
                    edges.Add(new GraphEdge(id, nodeId, "tag", 0.5));
                }
                break;
            }
            // This branch returns only the insights linked to the episode.
            case "episode" when Guid.TryParse(nodeId, out var episodeGuid):
            {
                var links = await _db.EpisodeInsights
                    .Include(ei => ei.Insight)
                    .Where(ei => ei.EpisodeId == episodeGuid)
                    .ToListAsync(ct);

                foreach (var link in links)
                {
                    string insId = link.Insight.Id.ToString();
                    AddNode(nodes, nodeIds, new GraphNode(insId, "insight", Shorten(link.Insight.SituationPattern),
                        Category: link.Insight.Category.ToString(), Status: link.Insight.Status.ToString()));
                    edges.Add(new GraphEdge(insId, nodeId, "provenance", 0.5));
                }
                break;
            }
        }

        EnforceMaxNodes(nodes, edges, opts.MaxNodes);

        return new GraphDto(nodes, edges);
    }

    /// <summary>
    /// Does the same lookups as ExpandNodeAsync but returns a flat list. There is no node cap and
    /// every relation weight is fixed at 0.5. An unknown type or an unparseable id gives an empty
    /// list.
    /// </summary>
    public async Task<List<RelatedItem>> GetRelatedAsync(string id, string type, CancellationToken ct = default)
    {
        var results = new List<RelatedItem>();

        switch (type.ToLowerInvariant())
        {
            case "episode" when Guid.TryParse(id, out var episodeGuid):
            {
                var links = await _db.EpisodeInsights
                    .Include(ei => ei.Insight)
                    .Where(ei => ei.EpisodeId == episodeGuid)
                    .ToListAsync(ct);

                foreach (var link in links)
                    results.Add(new RelatedItem(link.Insight.Id.ToString(), "insight",
                        Shorten(link.Insight.SituationPattern), "provenance", 0.5));
                break;
            }
            case "insight" when Guid.TryParse(id, out var insightGuid):
            {
                var links = await _db.EpisodeInsights
                    .Include(ei => ei.Episode)
                    .Where(ei => ei.InsightId == insightGuid)
                    .ToListAsync(ct);

                foreach (var link in links)
                    results.Add(new RelatedItem(link.Episode.Id.ToString(), "episode",
                        Shorten(link.Episode.Situation), "provenance", 0.5));
                break;
            }
            case "tag":
            {
                // The prefix is stripped here just as in ExpandNodeAsync.
                string tagValue = id.StartsWith("tag:", StringComparison.OrdinalIgnoreCase) ? id[4..] : id;

                var insightTags = await _db.InsightTags
                    .Include(it => it.Insight).Include(it => it.Tag)
                    .Where(it => it.Tag.Value == tagValue)
                    .ToListAsync(ct);

                foreach (var it in insightTags)
                    results.Add(new RelatedItem(it.Insight.Id.ToString(), "insight",
                        Shorten(it.Insight.SituationPattern), "tag", 0.5));

                // A second query adds the episodes carrying the tag; they follow all tagged
                // insights in the result.
                var episodeTags = await _db.EpisodeTags
                    .Include(et => et.Episode).Include(et => et.Tag)
                    .Where(et => et.Tag.Value == tagValue)
                    .ToListAsync(ct);

                foreach (var et in episodeTags)
                    results.Add(new RelatedItem(et.Episode.Id.ToString(), "episode",
                        Shorten(et.Episode.Situation), "tag", 0.5));
                break;
            }
        }

        return results;
    }

    // ---- helpers ----

    private static string Shorten(string s) => s.Length <= 60 ? s : s[..60] + "…";

    /// <summary>
    /// The id set decides membership. The first node added with an id wins, and later nodes with
    /// the same id are ignored even if they carry more fields.
    /// </summary>
    private static void AddNode(List<GraphNode> nodes, HashSet<string> ids, GraphNode node)
    {
        if (ids.Add(node.Id))
            nodes.Add(node);
    }

    /// <summary>
    /// Counts distinct (source, tag) pairs, so a tag repeated on one item counts once. For example,
    /// insight tags ["Go","go"] and episode tags ["go"] give tagCounts["go"] = 2 and two edges.
    /// </summary>
    private static void CollectTags(
        string sourceId,
        IEnumerable<string> tags,
        HashSet<(string, string)> tagEdges,
        Dictionary<string, int> tagCounts)
    {
        // Tags are folded to lower case, as stored, so the edges name the one tag node.
        foreach (var tag in tags.Select(t => t.ToLowerInvariant()))
        {
            if (tagEdges.Add((sourceId, tag)))
                tagCounts[tag] = tagCounts.TryGetValue(tag, out int c) ? c + 1 : 1;
        }
    }

    /// <summary>
    /// Tag node ids are "tag:" plus the lower-cased tag, the form ExpandNodeAsync and
    /// GetRelatedAsync strip. Each collected pair becomes one edge from its source to that node.
    /// </summary>
    private static void EmitTagNodes(
        List<GraphNode> nodes,
        List<GraphEdge> edges,
        HashSet<string> nodeIds,
        HashSet<(string source, string tag)> tagEdges,
        Dictionary<string, int> tagCounts)
    {
        foreach (var (tag, count) in tagCounts)
        {
            AddNode(nodes, nodeIds, new GraphNode(
                Id: "tag:" + tag,
                Type: "tag",
                Label: tag,
                Count: count));
        }

        foreach (var (source, tag) in tagEdges)
            edges.Add(new GraphEdge(source, "tag:" + tag, "tag", 0.5));
    }

    /// <summary>
    /// Embeddings are read again from the database for the given ids, and insights without one are
    /// skipped. Every pair is scored, and each unordered pair yields at most one undirected edge.
    /// </summary>
    private async Task AddSimilarityEdgesAsync(
        List<Guid> insightIds,
        List<GraphNode> nodes,
        List<GraphEdge> edges,
        HashSet<string> nodeIds,
        CancellationToken ct)
    {
        var embedded = await _db.Insights
            .Where(i => insightIds.Contains(i.Id) && i.Embedding != null)
            .Select(i => new { i.Id, i.Embedding })
            .ToListAsync(ct);

        // With fewer than two embedded insights there is no pair to compare.
        if (embedded.Count < 2) return;

        var seen = new HashSet<(string, string)>();

        foreach (var a in embedded)
        {
            // The null-forgiving operators rely on the query above having excluded null
            // embeddings.
            var neighbours = embedded
                .Where(b => b.Id != a.Id)
                .Select(b => (Id: b.Id, Score: Cosine(a.Embedding!, b.Embedding!)))
                .Where(x => x.Score >= SimilarityThreshold)
                .OrderByDescending(x => x.Score)
                .Take(SimilarityTopK);

            foreach (var (bId, score) in neighbours)
            {
                string aId = a.Id.ToString();
                string bIdStr = bId.ToString();

                // A similarity edge needs both insights already present as nodes in this graph.
                if (!nodeIds.Contains(aId) || !nodeIds.Contains(bIdStr))
                    continue;

                // Ordering the ids ordinally gives A–B and B–A the same key, so the pair is added
                // once, with the smaller id as source.
                var pair = string.CompareOrdinal(aId, bIdStr) < 0 ? (aId, bIdStr) : (bIdStr, aId);
                if (seen.Add(pair))
                    edges.Add(new GraphEdge(pair.Item1, pair.Item2, "similarity", score));
            }
        }
    }

    /// <summary>
    /// Any length mismatch, empty vector or zero-norm vector gives 0, which is below the threshold.
    /// Sums are kept in double. Example: a=[1,0] and b=[1,1] give dot=1, na=1, nb=2, so 1/√2 ≈
    /// 0.707, which is enough for an edge.
    /// </summary>
    private static float Cosine(float[] a, float[] b)
    {
        if (a.Length != b.Length || a.Length == 0) return 0f;
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        return na == 0 || nb == 0 ? 0f : (float)(dot / (Math.Sqrt(na) * Math.Sqrt(nb)));
    }

    /// <summary>
    /// Keeps the first maxNodes nodes in insertion order and drops every edge with either end
    /// removed. For example, five nodes with maxNodes=3 keep nodes 0–2, and an edge from node 1 to
    /// node 4 is deleted.
    /// </summary>
    private static void EnforceMaxNodes(List<GraphNode> nodes, List<GraphEdge> edges, int maxNodes)
    {
        if (nodes.Count <= maxNodes) return;

        // Keep query node if it's first, trim the rest.
        nodes.RemoveRange(maxNodes, nodes.Count - maxNodes);
        // The set is built after the removal, so it holds exactly the surviving ids.
        var allowed = nodes.Select(n => n.Id).ToHashSet();
        edges.RemoveAll(e => !allowed.Contains(e.Source) || !allowed.Contains(e.Target));
    }
}

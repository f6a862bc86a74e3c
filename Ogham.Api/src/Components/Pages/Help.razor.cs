/*
 * Supplies the help page's code: three markdown skill texts that can each be copied to the
 * clipboard, and ready-to-paste server configuration JSON built from the running app's settings.
 * CopyButton renders a tooltip-wrapped icon button whose click runs CopySkill; CopySkill sets
 * _copiedId for 1.5 seconds so that button shows a check icon and the copied tooltip. The
 * configuration section derives the executable path, admin key and database path, turns them into
 * command-line overrides for a stdio process, and embeds them in JSON. The HTTP variant instead
 * points at the current base URI plus /mcp with a bearer header.
 */
namespace Ogham.Api.Components.Pages
{
    using System.Text.Json;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using MudBlazor;
    using Ogham.Application.Configuration;

    public partial class Help
    {
        /// <summary>
        /// Id of the skill whose button is in the copied state, or null for none. CopySkill writes
        /// it and CopyButton reads it, so at most one button shows the check at a time.
        /// </summary>
        private string? _copiedId;

        /// <summary>
        /// Passed as the body to CopyButton and copied verbatim, including its \r\n line breaks.
        /// </summary>
        private const string ResearchSkillBody = "## Ogham — retrieve experience before acting\r\n\r\nBefore any consequential task or decision, query Ogham — but query it *well*.\r\nOgham stores generalized, abstracted **insights** *and* the concrete **episodes**\r\nbehind them, so a vague question often misses.\r\n\r\n1. **Make the situation description specific and vocabulary-rich.**\r\n   Include concrete domain terms from the task: identifiers, format names, example\r\n   values (e.g. \"DnAML reference naming, role-based like BillToCustomerID vs. standard\r\n   like CustomerID, freeze markers\"). Generic phrasings (\"how should I name things?\")\r\n   frequently return nothing.\r\n\r\n2. **Always pass `clientSystemName`** and, when you know the domain, `tags`\r\n   (comma-separated). Tags help recall.\r\n\r\n3. **Iterate.** If the first query is empty or weak:\r\n   - add more concrete vocabulary from the task,\r\n   - and/or lower `semanticSimilarityThreshold` (e.g. 0.25) for a broad sweep.\r\n\r\n4. **Pull the concrete cases too.** `query` gives generalized guidance (*what to do*);\r\n   `query_episodes` (same situation) returns actual prior decisions with their outcome —\r\n   the evidence behind the insights. Each episode carries `matchRelevanceScore` (fit to\r\n   your question) and `qualityScore` (outcome-based trust). Drill further with\r\n   `get_episode` (one case in full) or `get_related` (sources, related insights, shared tags).\r\n\r\n5. **Judge results relatively, not by absolute score.** Match scores are systematically\r\n   low (~0.2–0.5). Use `normalizedScore` / `rank` (and `matchRelevanceScore` to compare\r\n   question-fit across insights and episodes). Do **not** apply a fixed\r\n   \">0.7 strong / <0.4 ignore\" rule.\r\n\r\n6. **Remember `pendingOutcomes[]` (episode IDs)** and update their outcome at task end,\r\n   only where an outcome actually became observable.";

        private const string InterceptionSkillBody = "## Ogham — pre-LLM interception\r\n\r\nRun BEFORE the user message reaches the agent LLM. Your only job: check Ogham for relevant\r\nprior experience and inject a short hint. You do NOT answer or perform the task.\r\n\r\n1. **Derive a vocabulary-rich situation** from the user message — keep concrete domain terms\r\n   verbatim (identifiers, format names, example values). The user's language is fine; Ogham\r\n   normalizes internally.\r\n\r\n2. **Query Ogham** with `clientSystemName`, optional `tags`, a low `semanticSimilarityThreshold`\r\n   (e.g. 0.25) for a broad sweep, and a small `limit`.\r\n\r\n3. **Use `insights[]` — NOT `pendingOutcomes[]`.** Insights are the curated, validated layer.\r\n   `pendingOutcomes` is your own unfinished-episode reminder list and must be ignored here.\r\n\r\n4. **Judge relatively** (`rank` / `normalizedScore`), never by an absolute threshold. If nothing\r\n   clearly fits, inject nothing.\r\n\r\n5. **Inject a nudge, not the answer.** Point to the existence of experience and invite a targeted\r\n   follow-up query; never present a retrieved insight as the solution — retrieval can be wrong or\r\n   even contradictory. If insights conflict, surface the conflict rather than picking one.\r\n\r\nOutput: either `OGHAM_HINT: none`, or a one-paragraph hint listing the matching topics/tags to\r\nprepend to the user message.";

        private const string EpisodeSkillBody = "## Ogham — record decisions as episodes\r\n\r\nAfter a consequential, resolved, reusable decision, store it as an episode with `submit_episode`.\r\nYou do NOT create insights directly — Ogham distills insights from episodes automatically.\r\n\r\nRequired for `quality: \"complete\"`:\r\n- `clientSystemName` — your system name\r\n- `situation` — the full decision context\r\n- `decisionChosenOption` — what you chose\r\n- `decisionReasoning` — why this option\r\n- `escalationType` — autonomous | debate | human\r\n- `domainTags` — comma-separated, at least one\r\n\r\n**Write for later retrieval.** Make `situation` / `decisionChosenOption` / `decisionReasoning`\r\nself-contained and vocabulary-rich (concrete identifiers, format names, examples) so the distilled\r\ninsight is findable later.\r\n\r\n**Store the returned `episodeId`** and call `update_outcome` once the result becomes observable\r\n(success | partial | failure).\r\n\r\n**Optional linking.** If the decision clearly confirms or extends an existing insight you already\r\nretrieved, link it with `link_episodes_to_insight(insightId, episodeIds)` so the insight's\r\nconfidence grows from the new evidence.";

        /// <summary>
        /// Writes the body to the clipboard, shows the copied state, and clears it after 1500 ms
        /// only if no other copy replaced it. Example: copy A at 0 ms and B at 500 ms; at 1500 ms
        /// _copiedId is B, so A's call leaves it; B's call clears it at 2000 ms.
        /// </summary>
        private async Task CopySkill(string id, string body)
        {
            // If the clipboard write throws, the exception propagates before _copiedId is set, so
            // no check icon appears.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", body);
            _copiedId = id;
            // An explicit render is needed here so the check appears at once rather than only
            // after the delay finishes.
            StateHasChanged();
            await Task.Delay(1500);
            // This guard keeps an older call from cancelling the state of a newer copy.
            if (_copiedId == id)
            {
                _copiedId = null;
            }

            StateHasChanged();
        }

        /// <summary>
        /// Builds the render tree by hand: a MudTooltip whose ChildContent holds a MudIconButton.
        /// The literal sequence numbers 0–6 must stay fixed and unique so Blazor's diff matches the
        /// same frames on every render.
        /// </summary>
        private RenderFragment CopyButton(string id, string body) => builder =>
        {
            builder.OpenComponent<MudTooltip>(0);
            // The tooltip text and the icon and colour below all switch on the same _copiedId ==
            // id test, so they change together.
            builder.AddComponentParameter(1, "Text", (string)(_copiedId == id ? L["Help_Copied"] : L["Help_CopyTooltip"]));
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(child =>
            {
                child.OpenComponent<MudIconButton>(3);
                child.AddComponentParameter(4, "Icon", _copiedId == id ? Icons.Material.Filled.Check : Icons.Material.Filled.ContentCopy);
                child.AddComponentParameter(5, "Color", _copiedId == id ? Color.Success : Color.Default);
                // Passing this as the receiver makes the component rerender after the handler; the
                // lambda captures this button's id and body.
                child.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopySkill(id, body)));
                child.CloseComponent();
            }));
            builder.CloseComponent();
        };

        // -----------------------------------------------------------------------
        // Example configuration for the page.
        // -----------------------------------------------------------------------

        private string ServerBaseUrl => Nav.BaseUri.TrimEnd('/');

        /// <summary>
        /// Falls back to the bare name "ogham" when the process path is unavailable, so the
        /// generated command is never empty.
        /// </summary>
        private static string ExePath => Environment.ProcessPath ?? "ogham";

        /// <summary>
        /// Uses the first non-empty of AdminKey1 and AdminKey2, else placeholder text for the
        /// reader to replace.
        /// </summary>
        private string AdminKey => !string.IsNullOrEmpty(Config.Auth.AdminKey1) ? Config.Auth.AdminKey1
            : !string.IsNullOrEmpty(Config.Auth.AdminKey2) ? Config.Auth.AdminKey2
            : "YOUR-ADMIN-KEY";

        /// <summary>
        /// When the connection string starts with "Data Source=" or "DataSource=" (any case),
        /// everything after the prefix, trimmed, is taken as a file path. A relative path is
        /// resolved against the executable's folder. Example: "Data Source=ogham.db" with ExePath
        /// /opt/ogham/ogham gives /opt/ogham/ogham.db.
        /// </summary>
        private string DbPath
        {
            get
            {
                var cs = Config.Database.ConnectionString;
                string? dataSource = null;
                if (cs.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
                {
                    dataSource = cs["Data Source=".Length..].Trim();
                }
                else if (cs.StartsWith("DataSource=", StringComparison.OrdinalIgnoreCase))
                {
                    dataSource = cs["DataSource=".Length..].Trim();
                }

                if (dataSource is not null)
                {
                    return Path.IsPathRooted(dataSource)
                        ? dataSource
                        : Path.Combine(Path.GetDirectoryName(ExePath) ?? ".", dataSource);
                }

                // Any other connection string is returned unchanged. StdioArgs relies on this
                // equality to tell the two cases apart.
                return cs;
            }
        }

        /// <summary>
        /// Lazy iterator, so it rereads Config on each enumeration. It switches off the HTTP APIs
        /// and UI, switches on both MCP hosts over stdio, and copies the database, admin key and
        /// LLM settings as configuration overrides.
        /// </summary>
        private IEnumerable<string> StdioArgs
        {
            get
            {
                yield return "--Ogham:Host:AgentApi=false";
                yield return "--Ogham:Host:AdminApi=false";
                yield return "--Ogham:Host:UI=false";
                yield return "--Ogham:Host:AgentMcp=true";
                yield return "--Ogham:Host:AdminMcp=true";
                yield return "--Ogham:Mcp:Transport=stdio";
                yield return $"--Ogham:Database:Provider={Config.Database.Provider}";
                // A SQLite Data Source is written in the DataSource= form with the path from
                // DbPath; any other connection string is passed on as configured.
                yield return $"--Ogham:Database:ConnectionString={(DbPath == Config.Database.ConnectionString ? DbPath : $"DataSource={DbPath}")}";
                yield return $"--Ogham:Auth:AdminKey1={AdminKey}";
                // The LLM settings are emitted only when enabled. The two optional base URLs are
                // skipped when blank; the other values are emitted even if empty.
                if (Config.Llm.Enabled)
                {
                    yield return "--Ogham:Llm:Enabled=true";
                    yield return $"--Ogham:Llm:Provider={Config.Llm.Provider}";
                    yield return $"--Ogham:Llm:ApiKey={Config.Llm.ApiKey}";
                    yield return $"--Ogham:Llm:Model={Config.Llm.Model}";
                    if (!string.IsNullOrWhiteSpace(Config.Llm.BaseUrl))
                    {
                        yield return $"--Ogham:Llm:BaseUrl={Config.Llm.BaseUrl}";
                    }

                    yield return $"--Ogham:Llm:EmbeddingModel={Config.Llm.EmbeddingModel}";
                    if (!string.IsNullOrWhiteSpace(Config.Llm.EmbeddingBaseUrl))
                    {
                        yield return $"--Ogham:Llm:EmbeddingBaseUrl={Config.Llm.EmbeddingBaseUrl}";
                    }

                    yield return $"--Ogham:Llm:EmbeddingApiKey={Config.Llm.EmbeddingApiKey}";
                }
                else
                {
                    yield return "--Ogham:Llm:Enabled=false";
                }
            }
        }

        /// <summary>JSON block — Claude Desktop uses exactly this format.</summary>
        private string StdioConfig
        {
            get
            {
                // Each argument is JSON-serialized so quotes and backslashes in paths are escaped.
                // The comma-newline-eight-spaces separator lines the arguments up inside the raw
                // string below.
                var argsJson = string.Join(",\n        ", StdioArgs.Select(a => JsonSerializer.Serialize(a)));
                // The $$ raw string keeps single braces as literal JSON; only {{…}} is
                // interpolated.
                return $$"""
                    {
                      "mcpServers": {
                        "ogham": {
                          "command": {{JsonSerializer.Serialize(ExePath)}},
                          "args": [
                            {{argsJson}}
                          ]
                        }
                      }
                    }
                    """;
            }
        }

        /// <summary>
        /// Both the desktop and code variants return the identical stdio JSON.
        /// </summary>
        private string StdioConfigDesktop => StdioConfig;

        private string StdioConfigCode => StdioConfig;

        /// <summary>
        /// ServerBaseUrl has its trailing slash trimmed so that appending /mcp yields a single
        /// slash; the admin key is inserted into the header as-is.
        /// </summary>
        private string HttpConfigCode => $$"""
            {
              "mcpServers": {
                "ogham": {
                  "type": "http",
                  "url": "{{ServerBaseUrl}}/mcp",
                  "headers": {
                    "Authorization": "Bearer {{AdminKey}}"
                  }
                }
              }
            }
            """;
    }
}

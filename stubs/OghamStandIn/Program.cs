// Stand-in for the OpenAI-compatible chat/embeddings service, the Anthropic messages API and the
// release-manifest server. Used for local runs and tests only: every reply is computed from the
// request, nothing is canned and nothing leaves this machine.
//
//   dotnet run --project stubs/OghamStandIn -- --port 7200 --manifest path/to/latest.json
//
// Endpoints: POST /v1/embeddings, POST /v1/chat/completions, POST /v1/messages, GET /latest.json.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

const int Dimensions = 1536;

var builder = WebApplication.CreateBuilder(args);
var port = int.Parse(builder.Configuration["port"] ?? "7200");
var manifest = builder.Configuration["manifest"];
var manifestPath = string.IsNullOrWhiteSpace(manifest) ? null : Path.GetFullPath(manifest);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));

var app = builder.Build();

app.MapPost("/v1/embeddings", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject body) return Results.BadRequest();

    // "input" is one string or an array of strings; token-id arrays are not supported.
    var inputs = body["input"] is JsonArray arr
        ? arr.Select(n => n?.GetValue<string>() ?? "").ToList()
        : [body["input"]?.GetValue<string>() ?? ""];
    // The OpenAI .NET client asks for base64 unless told otherwise: little-endian float32 bytes.
    var base64 = (string?)body["encoding_format"] == "base64";
    var tokens = inputs.Sum(i => Words(i).Count());

    var data = inputs.Select((text, i) =>
    {
        var vector = Embed(text);
        object embedding = base64 ? Convert.ToBase64String(FloatBytes(vector)) : vector;
        return new { @object = "embedding", index = i, embedding };
    }).ToList();

    return Results.Json(new
    {
        @object = "list",
        data,
        model = (string?)body["model"] ?? "stand-in-embedding",
        usage = new { prompt_tokens = tokens, total_tokens = tokens },
    });
});

app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject body) return Results.BadRequest();

    var prompt = LastUserText(body);
    var reply = Answer(prompt);
    var (input, output) = (Words(prompt).Count(), Words(reply).Count());
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = (string?)body["model"] ?? "stand-in-chat",
        choices = new[]
        {
            new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" },
        },
        usage = new { prompt_tokens = input, completion_tokens = output, total_tokens = input + output },
    });
});

app.MapPost("/v1/messages", async (HttpRequest req) =>
{
    if (await ReadJsonAsync(req) is not JsonObject body) return Results.BadRequest();

    var prompt = LastUserText(body);
    var reply = Answer(prompt);
    return Results.Json(new
    {
        id = "msg_" + Guid.NewGuid().ToString("N"),
        type = "message",
        role = "assistant",
        model = (string?)body["model"] ?? "stand-in-messages",
        content = new[] { new { type = "text", text = reply } },
        stop_reason = "end_turn",
        stop_sequence = (string?)null,
        usage = new { input_tokens = Words(prompt).Count(), output_tokens = Words(reply).Count() },
    });
});

// The file is read on every request, so a test can rewrite it while the server runs.
app.MapGet("/latest.json", () =>
    manifestPath is not null && File.Exists(manifestPath)
        ? Results.Text(File.ReadAllText(manifestPath), "application/json")
        : Results.NotFound());

app.Run();

static async Task<JsonNode?> ReadJsonAsync(HttpRequest req)
{
    try
    {
        return await JsonNode.ParseAsync(req.Body);
    }
    catch (JsonException)
    {
        return null;
    }
}

/// <summary>
/// Text of the last "user" message. Content is either a string or an array of parts/blocks
/// ({"type":"text","text":...}), which is the same in the OpenAI and Anthropic shapes.
/// </summary>
static string LastUserText(JsonObject body)
{
    var last = (body["messages"] as JsonArray)?.LastOrDefault(m => (string?)m?["role"] == "user");
    return last?["content"] switch
    {
        JsonValue v => v.GetValue<string>(),
        JsonArray parts => string.Join("\n", parts.Select(p => (string?)p?["text"]).Where(t => t is not null)),
        _ => "",
    };
}

/// <summary>Lower-cased letter/digit runs.</summary>
static IEnumerable<string> Words(string text) =>
    Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value);

/// <summary>
/// Bag of words hashed into 1536 buckets and L2-normalised, so texts that share words are close by
/// cosine. Text without words gives the zero vector.
/// </summary>
static float[] Embed(string text)
{
    var vector = new float[Dimensions];
    foreach (var word in Words(text))
    {
        // FNV-1a over the UTF-8 bytes: stable across runs, unlike string.GetHashCode.
        var hash = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(word))
            hash = (hash ^ b) * 16777619u;
        vector[hash % Dimensions] += 1f;
    }

    var norm = MathF.Sqrt(vector.Sum(x => x * x));
    if (norm > 0)
    {
        for (var i = 0; i < vector.Length; i++)
            vector[i] /= norm;
    }

    return vector;
}

static byte[] FloatBytes(float[] vector)
{
    var bytes = new byte[vector.Length * 4];
    for (var i = 0; i < vector.Length; i++)
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), vector[i]);
    return bytes;
}

/// <summary>Chooses the reply from the prompt's shape: distillation, translation, one word, or "ok".</summary>
static string Answer(string prompt)
{
    if (prompt.Contains("\nSituation:") && prompt.Contains("\nDecision Made:"))
        return Distill(prompt);

    var text = prompt.IndexOf("Text:\n", StringComparison.Ordinal);
    if (prompt.StartsWith("Translate the following text to English", StringComparison.Ordinal) && text >= 0)
        return Translate(prompt[(text + "Text:\n".Length)..]);

    // e.g. "Reply with the single word: ok" or "Answer with one word: yes".
    var word = Regex.Match(prompt, @"\b(?:one|single)\s+word\s*:\s*[""']?([\p{L}\p{N}_-]+)", RegexOptions.IgnoreCase);
    return word.Success ? word.Groups[1].Value : "ok";
}

/// <summary>
/// One insight in the shape DistillationService.ParseLlmResponse reads, built from the EPISODE
/// block of its prompt.
/// </summary>
static string Distill(string prompt)
{
    var situation = Field(prompt, "\nSituation:", "\nDecision Made:");
    var decision = Field(prompt, "\nDecision Made:", "\nReasoning:");
    var reasoning = Field(prompt, "\nReasoning:", "\nDomain Tags:");
    var tags = Field(prompt, "\nDomain Tags:", "\n");
    if (tags == "none") tags = "";

    var recommendation = reasoning.Length == 0 ? decision : $"{decision.TrimEnd('.', ' ')}. Reason: {reasoning}";
    var words = Words($"{situation} {decision} {tags}").ToHashSet();
    var category =
        words.Overlaps(["architecture", "architectural", "strategy", "strategic", "business", "platform", "migrate", "migration"]) ? "strategic"
        : words.Overlaps(["process", "review", "workflow", "team", "testing", "release", "methodology", "planning"]) ? "tactical"
        : "operational";
    // Tags first; with no tags, the first five distinct longer words of the decision.
    var keywords = tags.Length > 0
        ? tags
        : string.Join(", ", Words(decision).Where(w => w.Length > 3).Distinct().Take(5));

    return JsonSerializer.Serialize(new[]
    {
        new { situationPattern = situation, recommendation, category, keywords },
    });
}

/// <summary>Text after the first <paramref name="start"/> up to <paramref name="end"/>, whitespace collapsed.</summary>
static string Field(string prompt, string start, string end)
{
    var from = prompt.IndexOf(start, StringComparison.Ordinal);
    if (from < 0) return "";
    from += start.Length;
    var to = prompt.IndexOf(end, from, StringComparison.Ordinal);
    var value = to < 0 ? prompt[from..] : prompt[from..to];
    return Regex.Replace(value, @"\s+", " ").Trim();
}

/// <summary>Word-by-word German to English with a small list; unknown words and punctuation stay.</summary>
static string Translate(string text)
{
    var dictionary = new Dictionary<string, string>
    {
        ["wie"] = "how", ["ich"] = "I", ["wir"] = "we", ["der"] = "the", ["die"] = "the",
        ["das"] = "the", ["den"] = "the", ["dem"] = "the", ["ein"] = "a", ["eine"] = "a",
        ["und"] = "and", ["oder"] = "or", ["ist"] = "is", ["sind"] = "are", ["nicht"] = "not",
        ["mit"] = "with", ["für"] = "for", ["fuer"] = "for", ["von"] = "of", ["bei"] = "on",
        ["nach"] = "after", ["zur"] = "to the", ["zum"] = "to the", ["soll"] = "should", ["sollen"] = "should", ["kann"] = "can",
        ["warum"] = "why", ["wann"] = "when", ["was"] = "what", ["datenbank"] = "database",
        ["fehler"] = "error", ["verbindung"] = "connection", ["zeitüberschreitung"] = "timeout",
        ["wiederholen"] = "retry", ["speichern"] = "store", ["abfrage"] = "query",
        ["tabelle"] = "table", ["schlüssel"] = "key", ["benutzer"] = "user", ["benennen"] = "name",
    };

    return Regex.Replace(text, @"[\p{L}\p{N}]+", m =>
    {
        if (!dictionary.TryGetValue(m.Value.ToLowerInvariant(), out var english)) return m.Value;
        // German capitalises every noun, so only a word opening a sentence keeps its capital.
        var before = text[..m.Index].TrimEnd();
        var opens = before.Length == 0 || before[^1] is '.' or '!' or '?';
        return opens ? char.ToUpperInvariant(english[0]) + english[1..] : english;
    }).Trim();
}

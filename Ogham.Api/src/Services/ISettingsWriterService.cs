/*
 * Declares asynchronous writes, each taking one group of settings: distillation timings, decay,
 * query limits, LLM and embedding providers, host switches, the two admin keys, update checking,
 * and a dismissed update version. The update banner uses the last one to save the version the user
 * chose to skip.
 */
namespace Ogham.Api.Services;

public interface ISettingsWriterService
{
    Task PatchDistillationAsync(int protectionWindowMinutes, int workerIntervalSeconds, int staleThresholdMinutes);
    Task PatchDecayAsync(int defaultHalfLifeDays, float fadingThreshold);
    Task PatchQueryAsync(int defaultLimit, int maxLimit, float defaultMinEffectiveScore, float semanticSimilarityThreshold);
    Task PatchLlmAsync(
        bool enabled,
        string provider,       string apiKey,    string model,          string baseUrl,
        string embeddingProvider, string embeddingApiKey, string embeddingModel, string embeddingBaseUrl);
    Task PatchHostAsync(bool agentMcp, bool adminMcp, bool agentApi, bool adminApi, bool ui);
    Task PatchAuthAsync(string adminKey1, string adminKey2);
    Task PatchUpdatesEnabledAsync(bool enabled);
    Task PatchUpdateDismissedVersionAsync(string version);
}

/*
 * Sends a single prompt string and returns the completion as a string.
 */
namespace Ogham.Application.Interfaces;

public interface ILlmClient
{
    Task<string> CompleteAsync(string prompt, CancellationToken ct = default);
}

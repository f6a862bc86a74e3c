/*
 * Immutable record holding the actor and comment used when invalidating an insight.
 */
namespace Ogham.Application.Commands;

public record InvalidateInsightCommand(string Actor, string Comment);

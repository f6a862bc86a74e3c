/*
 * Immutable positional record bundling one episode submission: client identity, workflow context,
 * agent step, situation with options, chosen decision, escalation, debate trace and tags.
 */
using Ogham.Domain.Enums;
using Ogham.Domain.ValueObjects;

namespace Ogham.Application.Commands;

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public record SubmitEpisodeCommand(
    string ClientSystemName,
    string ClientSystemVersion,
    string ClientInstanceId,
    string WorkflowType,
    string WorkflowGoal,
    string WorkflowPhase,
    string AgentId,
    string AgentType,
    string StepName,
    string TaskDescription,
    string Situation,
    List<EpisodeOption> Options,
    string DecisionChosenOption,
    string DecisionReasoning,
    EscalationType EscalationType,
    DebateTrace DebateTrace,
    List<string> DomainTags,
    Guid? PatId = null);

using BrareDex.Core.Contracts;

namespace BrareDex.Core.Install;

/// <summary>One progress beat — what the pages showed.</summary>
/// <param name="Phase">What kind of work.</param>
/// <param name="Subject">The artifact or step name.</param>
/// <param name="Percent">Progress within the step.</param>
/// <param name="Overall">Progress across all steps.</param>
/// <param name="Label">The manifest's localized name for the item when one was declared; null when the spec has no label.</param>
public sealed record InstallStep(InstallPhase Phase, string Subject, double Percent, double Overall,
    LocalizedLabel? Label = null);

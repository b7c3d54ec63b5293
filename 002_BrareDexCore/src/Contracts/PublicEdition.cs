/*
 * Immutable record pairing an edition key with its name, root folder and latest version.
 */
namespace BrareDex.Core.Contracts;

public sealed record PublicEdition(string Key, string Name, string RootFolder, string LatestVersion);

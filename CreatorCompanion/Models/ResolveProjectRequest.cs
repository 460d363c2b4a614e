/*
 * Pairs a project id string with a forcePreRelease flag, compared by value.
 */
namespace VCCApp.Models;

public record struct ResolveProjectRequest(string projectId, bool forcePreRelease);

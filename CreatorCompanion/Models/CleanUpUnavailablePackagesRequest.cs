namespace VCCApp.Models;

/// <summary>
/// Request to cleanup unavailable packages of a Project
/// </summary>
public record struct CleanUpUnavailablePackagesRequest(string projectId);

/*
 * Wraps the single Unity Hub path string in a value-equal record struct.
 */
namespace VCCApp.Models;

public record struct SetPathToUnityHubRequest(string pathToUnityHub);

/*
 * Value record pairing a version string with a changeset string, compared field by field.
 */
namespace VCCApp.Models;

public record struct InstallUnityRequest(string version, string changeset);

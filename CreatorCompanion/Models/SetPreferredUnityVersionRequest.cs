/*
 * Couples a path string with a majorVersion string, compared by value as a record.
 */
namespace VCCApp.Models;

public record struct SetPreferredUnityVersionRequest(string path, string majorVersion);

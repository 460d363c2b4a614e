/*
 * Each type bundles the parameters of one request as a positional record struct, giving it a
 * constructor, settable properties named exactly like the lowercase parameters, and value
 * equality. Projects are keyed by a LiteDB ObjectId in some types and by a string in others.
 */
using LiteDB;

namespace VCCApp.Models;

/// <summary>
/// ObjectId is LiteDB's document key type, so id names a stored document, not a folder.
/// </summary>
public record struct OpenUnityProjectRequest(ObjectId id, string unityVersion);
public record struct RemoveProjectRequest(ObjectId id);
public record struct MigrateProjectRequest(ObjectId id, bool inPlace, string version);
public record struct ProjectManifestRequest(ObjectId id);

/// <summary>
/// Here the project key is a string, not an ObjectId.
/// </summary>
public record struct ReinstallPackagesRequest(string projectId);

/// <summary>
/// headers may be null, so check it before enumerating.
/// </summary>
public record struct AddPackageRepoRequest(string url, Dictionary<string, string>? headers);
public record struct OpenUrlRequest(string url);
public record struct OpenFolderPickerRequest(string? startingPath, bool allowMultiple);
public record struct OpenFilePickerRequest(string? startingPath, bool allowMultiple);
public record struct LaunchToolRequest(string toolId);
public record struct OpenFolderRequest(string path);
public record struct BringProjectToFrontRequest(string path);
public record struct SetPiiRequest(bool piiState);
public record struct SetTrackCommunityReposRequest(bool trackCommunityReposState);
public record struct ShowPreReleaseRequest(bool showPreReleasePackages);
public record struct SetDefaultProjectsFolderRequest(string defaultProjectPath);
public record struct SetProjectBackupPathRequest(string projectBackupPath);
public record struct SetUserPackageRequest(string packageFolder);
public record struct DeleteUserPackageRequest(string packageFolder);
public record struct ValidateProjectPathRequest(string projectFolder, string projectName);
public record struct CreateProjectRequest(string templatePath, string projectPath);
/// <summary>
/// Both fields are nullable, so one type can carry a single path or a list.
/// </summary>
public record struct AddExistingProjectRequest(string? projectPath, List<string>? projectPaths);
public record struct DeleteRepoRequest(string repoId);
/// <summary>
/// version may be null.
/// </summary>
public record struct AddPackageRequest(ObjectId projectId, string packageId, string? version);
public record struct RemovePackageRequest(ObjectId projectId, string packageId);

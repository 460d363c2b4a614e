using LiteDB;

namespace VCCApp.Models;

public record struct OpenUnityProjectRequest(ObjectId id, string unityVersion);
public record struct RemoveProjectRequest(ObjectId id);
public record struct MigrateProjectRequest(ObjectId id, bool inPlace, string version);
public record struct ProjectManifestRequest(ObjectId id);

public record struct ReinstallPackagesRequest(string projectId);

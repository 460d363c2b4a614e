using System.Collections.Specialized;
using LiteDB;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types.Packages;

namespace VCCApp.Models;

public record struct WSMessage(string messageType, object? data);

public interface IApiResponse
{
    bool success { get; set; }
    object? data { get; set; }
}

public class ApiResult : IApiResponse
{
    public bool success { get; set; }
    public object? data { get; set; }
}

public class ApiError : IApiResponse
{
    public bool success { get; set; }
    public string error { get; set; } = "";
    public object? data { get; set; }
}

public class BuildInfo
{
    public SemanticVersioning.Version version { get; set; } = null!;
    public string? branch { get; set; }
}

public class VCCSchemeRequest
{
    public enum VCCUtilityType { unknown, vpm }
    public enum VPMCommand { unknown, addRepo }
    public VCCUtilityType UtilityType { get; set; }
    public VPMCommand Command { get; set; }
    public NameValueCollection Parameters { get; set; } = new();
}

public record struct TemplateResponseObject(Templates.Manifest? manifest, string? path);
public record struct ProjectManifestResponse(VRC.CreatorCompanion.Core.Models.Project project, List<IVRCPackage> dependencies);
public record struct AlertMessage(AlertMessageType type, string title, string description, bool learnMoreShown);
public enum AlertMessageType { Warning }

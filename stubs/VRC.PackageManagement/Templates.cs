// Replacement for the VRC package-manager library: project templates.
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core;

public static class Templates
{
    public const string ManifestFileName = "template.json";

    public static string OfficialTemplatePath { get; } = Path.Combine(Constants.DataFolder, "Templates", "Official");
    public static string UserTemplatePath { get; } = Path.Combine(Constants.DataFolder, "Templates", "User");

    public class Manifest
    {
        public string name = "";
        public string displayName = "";
        public string version = "";
    }

    public static List<string> GetAllTemplates() => throw new NotImplementedException();

    public static List<Manifest?> GetManifestsForTemplates(List<string> templatePaths) => throw new NotImplementedException();

    public static Manifest GetManifestInDir(string templateDir) =>
        JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(templateDir, ManifestFileName)))!;

    public static Manifest? GetManifestByName(string templateName)
    {
        var dir = Path.Combine(OfficialTemplatePath, templateName);
        return File.Exists(Path.Combine(dir, ManifestFileName)) ? GetManifestInDir(dir) : null;
    }

    public static Task<bool> CreateProjectFromTemplate(string projectPath, string templatePath) => throw new NotImplementedException();
}

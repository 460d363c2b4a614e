// Replacement for the VRC package-manager library: project templates.
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Packages;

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

    // template folders (those holding a template manifest) in the official, then the user templates folder
    public static List<string> GetAllTemplates() =>
        new[] { OfficialTemplatePath, UserTemplatePath }.Where(Directory.Exists)
            .SelectMany(Directory.GetDirectories).Where(dir => File.Exists(Path.Combine(dir, ManifestFileName))).ToList();

    public static List<Manifest?> GetManifestsForTemplates(List<string> templatePaths) =>
        templatePaths.Select(ManifestOrNull).ToList();

    public static Manifest GetManifestInDir(string templateDir) =>
        JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(templateDir, ManifestFileName)))!;

    public static Manifest? GetManifestByName(string templateName) => ManifestOrNull(Path.Combine(OfficialTemplatePath, templateName));

    private static Manifest? ManifestOrNull(string templateDir) =>
        File.Exists(Path.Combine(templateDir, ManifestFileName)) ? GetManifestInDir(templateDir) : null;

    // copies the template's project (without its template manifest), then installs the packages its vpm-manifest.json locks
    public static Task<bool> CreateProjectFromTemplate(string projectPath, string templatePath)
    {
        Utilities.DirectoryCopy(templatePath, projectPath, true);
        File.Delete(Path.Combine(projectPath, ManifestFileName));
        return Task.FromResult(VPMProjectManifest.Resolve(projectPath));
    }
}

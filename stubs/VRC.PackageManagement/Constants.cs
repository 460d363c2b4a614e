// Replacement for the VRC package-manager library: where the program keeps its data.
namespace VRC.PackageManagement.Core;

public static class Constants
{
    public static string DataFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WeldaRiaCreatorCompanion");

    public static string SettingsFilePath { get; } = Path.Combine(DataFolder, "settings.json");

    public static string DatabasePath { get; } = Path.Combine(DataFolder, "vcc.liteDb");
}

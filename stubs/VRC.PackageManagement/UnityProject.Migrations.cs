// Replacement for the VRC package-manager library: project migrations.
namespace VRC.PackageManagement.Core.Types;

public partial class UnityProject
{
    public static CancellationTokenSource UnityVersionMigrationCancellationSource { get; private set; } = new();
    public static Task<UnityProject?> MigrateLegacyProject(string path, bool inPlace) => throw new NotImplementedException();
    public static Task<UnityProject?> Migrate2019ProjectTo2022(string path, bool inPlace) => throw new NotImplementedException();
    public static bool IsUnityVersionMigrationRunning() => throw new NotImplementedException();
    public static void CancelUnityVersionMigration() => throw new NotImplementedException();
}

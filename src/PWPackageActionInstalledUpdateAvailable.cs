/// <summary>
/// The numbers are the same as PWPackageAction, but the Inspector labels Install as Update for an
/// already installed package.
/// </summary>
public enum PWPackageActionInstalledUpdateAvailable
{
    //
    // Summary:
    //     No action specified
    [UnityEngine.InspectorName("-")]
    Nothing = 0,
    //
    // Summary:
    //     install selected package
    [UnityEngine.InspectorName("Update")]
    Install = 1,
    //
    // Summary:
    //     uninstall selected package
    Uninstall = 2,
    //
    // Summary:
    //     delete source package
    [UnityEngine.InspectorName("Delete Source Package")]
    DeleteSourcePackage = 3,
    //
    // Summary:
    //     update and delete source package
    [UnityEngine.InspectorName("Update And Delete Source")]
    UpdateAndDelete = 4
}

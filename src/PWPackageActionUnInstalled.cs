/// <summary>
/// There is no Uninstall here. Value 4 is labelled Install And Delete and shares number 4 with
/// PWPackageAction.UpdateAndDelete.
/// </summary>
public enum PWPackageActionUnInstalled
{
    //
    // Summary:
    //     No action specified
    [UnityEngine.InspectorName("-")]
    Nothing = 0,
    //
    // Summary:
    //     install selected package
    Install = 1,
    //
    // Summary:
    //     delete source package
    [UnityEngine.InspectorName("Delete Source Package")]
    DeleteSourcePackage = 3,
    //
    // Summary:
    //     install and delete source package
    [UnityEngine.InspectorName("Install And Delete Source")]
    InstallAndDelete = 4
}

/// <summary>
/// This is a subset of PWPackageAction without Install. Numbers match, so casting between them
/// keeps the action.
/// </summary>
public enum PWPackageActionInstalled
{
    //
    // Summary:
    //     No action specified
    [UnityEngine.InspectorName("-")]
    Nothing = 0,
    //
    // Summary:
    //     uninstall selected package
    Uninstall = 2,
    //
    // Summary:
    //     delete source package
    [UnityEngine.InspectorName("Delete Source Package")]
    DeleteSourcePackage = 3
}

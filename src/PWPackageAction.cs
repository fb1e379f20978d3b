/// <summary>
/// Unity serializes this enum by number. The narrower PW action enums reuse these numbers, so keep
/// them fixed.
/// </summary>
[System.Serializable]
public enum PWPackageAction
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

/// <summary>
/// Only Nothing and Uninstall are here. 2 must stay equal to PWPackageAction.Uninstall.
/// </summary>
public enum PWPackageActionInstalledNoPackage
{
    //
    // Summary:
    //     No action specified
    [UnityEngine.InspectorName("-")]
    Nothing = 0,
    //
    // Summary:
    //     uninstall selected package
    Uninstall = 2
}

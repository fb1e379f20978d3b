/// <summary>
/// Package states; Unknown is zero and so the default value.
/// </summary>
public enum PWPackageStatus
{
    Unknown = 0,
    NotInstalled = 1,
    Installed = 2,
    NotUnityPackage = 3
}

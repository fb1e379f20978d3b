/// <summary>
/// Three package categories, Core, Assets and Runtime, numbered 0 to 2.
/// </summary>
public enum PWPackageCategory
{
    Core = 0,
    Assets = 1,
    Runtime = 2
}

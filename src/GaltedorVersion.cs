/// <summary>
/// Holds the build's version string as a compile-time constant.
/// </summary>
public class GaltedorVersion
{
    public const string VERSION = "2026.33";
}

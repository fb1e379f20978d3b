/// <summary>
/// Holds default timings for spawning and showing targets, and a fixed list of speed multipliers
/// that average exactly one.
/// </summary>
public class GameConstants {
    public const float TARGET_SPAWN_INTERVAL_SECONDS_DEFAULT = 10f;
    public const float TARGET_SPAWN_INTERVAL_AFTER_TIMEOUT_SECONDS_DEFAULT = 10f;
    public const float TARGET_ACTIVE_DURATION_SECONDS_DEFAULT = 10f;
    public static readonly float[] TARGET_SPEED_VARIATION_FACTORS = {
        1f,
        1.1f, 0.9f, 1f, 1.2f, 0.8f, 1f,
        1.3f, 0.7f, 1f
    };
}

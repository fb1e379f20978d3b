/*
 * Four search modes, Equals through EndsWith, numbered 0 to 3.
 */
namespace ProceduralWorlds.Setup
{
    public enum SearchMode
    {
        Equals,
        StartsWith,
        Contains,
        EndsWith
    }
}

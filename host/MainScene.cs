// The objects the engine's main scene would hold, built in code: the host and the tests build
// the same scene.
using UnityEngine;

namespace Host
{
    public static class MainScene
    {
        public static void Build()
        {
            new GameObject("LogToFile", typeof(LogToFile));
        }
    }
}

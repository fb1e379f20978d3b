using System;
using UnityEngine;
using Xunit;

// The engine stand-in holds one scene for the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts each test on a fresh, empty scene and clears it afterwards.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected SceneTest()
        {
            EngineLoop.Reset();
        }

        protected static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step(deltaTime);
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
        }
    }
}

using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CoreTests : SceneTest
    {
        [Fact]
        public void SettingsBlockReachesGlobalSettingsAndAbsentKeysKeepTheirValues()
        {
            var settings = GlobalSettings.Instance;
            SettingsBus.Publish(JToken.Parse("{\"countdownDuration\": 7, \"smallArrowMode\": true}"));
            Assert.Equal(7, settings.CountdownDuration);
            Assert.True(settings.SmallArrowMode);

            // A block that omits countdownDuration must leave the earlier 7 in place.
            SettingsBus.Publish(JToken.Parse("{\"pauseAfterHit\": 0.5}"));
            Assert.Equal(7, settings.CountdownDuration);
            Assert.Equal(0.5f, settings.PauseAfterHit);

            // A null block is ignored: the last one stays.
            SettingsBus.Publish(null);
            Assert.Equal(0.5f, SettingsBus.Last["pauseAfterHit"].ToObject<float>());
        }

        [Fact]
        public void GlobalSettingsEnabledLateTakesTheLastBlock()
        {
            SettingsBus.Publish(JToken.Parse("{\"countdownDuration\": 9, \"delaySpawnAfterKeyPress\": 2.5}"));
            var holder = new GameObject("Settings");
            holder.SetActive(false);
            var settings = holder.AddComponent<GlobalSettings>();
            // Until it is enabled the component keeps its default of 4 and has not read the bus.
            Assert.Equal(4, settings.CountdownDuration);

            // Enabling it applies the last block published before it existed.
            holder.SetActive(true);
            Assert.Equal(9, settings.CountdownDuration);
            Assert.Equal(2.5f, settings.DelaySpawnAfterKeyPress);

            // Disabled, it no longer follows the bus.
            settings.enabled = false;
            SettingsBus.Publish(JToken.Parse("{\"countdownDuration\": 3}"));
            Assert.Equal(9, settings.CountdownDuration);
        }

        [Fact]
        public void PauseManagerNotifiesOnlyOnARealChange()
        {
            var heard = new System.Collections.Generic.List<bool>();
            PauseManager.Instance.PauseChangedNotifier += heard.Add;
            // The initial state is not paused, so this assignment must not notify. Only the two
            // real changes are heard.
            PauseManager.Instance.IsPaused = false;
            PauseManager.Instance.IsPaused = true;
            PauseManager.Instance.IsPaused = true;
            PauseManager.Instance.IsPaused = false;
            Assert.Equal(new[] { true, false }, heard);
        }

        [Fact]
        public void SingletonResetGivesAFreshInstance()
        {
            var first = PauseManager.Instance;
            first.IsPaused = true;
            PauseManager.Reset();
            // A frame is advanced so the reset's destruction has taken effect before the checks.
            Frames(1);
            // The engine's == makes a destroyed object equal null, which Assert.Null would not
            // use.
            Assert.True(first == null);
            Assert.False(PauseManager.Instance.IsPaused);
            Assert.Single(Object.FindObjectsOfType<PauseManager>());
        }

        [Fact]
        public void CompactLogKeepsEssentialLinesWarningsAndErrorsAndDropsPlainLines()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            string previous = Directory.GetCurrentDirectory();
            // The log file is written to the current directory, so the test points it at an empty
            // temporary one.
            Directory.SetCurrentDirectory(directory);
            try
            {
                Host.MainScene.Build();
                Debug.Log("plain line");
                GaltedorLog.Essential("essential line");
                Debug.LogWarning("warning line");
                Debug.LogError("error line");
                // The file is read only after the loop is reset.
                EngineLoop.Reset();

                string[] log = File.ReadAllLines(Path.Combine(directory, "galtedor.log"));
                Assert.Contains(log, l => l.EndsWith("Log: Application start"));
                Assert.Contains(log, l => l.EndsWith("Log: Log detail mode: compact"));
                Assert.Contains(log, l => l.EndsWith("Log: essential line"));
                Assert.Contains(log, l => l.EndsWith("Warning: warning line"));
                Assert.Contains(log, l => l.EndsWith("Error: error line"));
                // Essential lines are written without their marker, and plain Debug.Log lines not
                // at all.
                Assert.DoesNotContain(log, l => l.Contains("plain line") || l.Contains("[GALTEDOR-ESSENTIAL]"));
            }
            finally
            {
                // The current directory is shared by the whole process, so it is restored even if
                // an assertion fails.
                Directory.SetCurrentDirectory(previous);
            }
        }
    }
}

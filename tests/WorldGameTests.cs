using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The forest, safari, wolf-and-pigs, tower-defence and video games, each started from the
    /// page through the host's prefab and GameWrapper, shot at with mouse impacts.
    /// </summary>
    public class WorldGameTests : MainSceneTest
    {
        public WorldGameTests() : base(mouseImpacts: true, udpPort: 45461) { }

        private void StartGame(string resource, string parameters = "{}")
        {
            // parameters is spliced raw as the intParameters object, so it must be JSON such as
            // {"shots": 6}. The 300-frame wait comes before any shot.
            Input("{\"type\": \"startGame\", \"gameControllerResource\": \"" + resource + "\", \"playerName\": \"Ann\", \"showCountdown\": true, \"intParameters\": " + parameters + "}");
            Frames(300);
        }

        private static void Shoot(Vector3 world)
        {
            Vector3 view = Camera.main.WorldToViewportPoint(world);
            // Pixels are truncated to integers for the text click command.
            Input($"click {(int)(view.x * Screen.width)} {(int)(view.y * Screen.height)}");
            Frames(120);
        }

        private static readonly Vector3 Miss = new Vector3(0f, 6f, 0f);

        /// <summary>
        /// Half a unit above the object's origin.
        /// </summary>
        private static Vector3 Of(string name) => GameObject.Find(name).transform.position + new Vector3(0f, 0.5f, 0f);

        /// <summary>
        /// Null until gameFinished is posted, which lets a test check that the game has not ended
        /// yet.
        /// </summary>
        private int? Score() => (int?)Posted("gameFinished").FirstOrDefault()?["data"]["score"];

        [Fact]
        public void WolfAndPigsScoresTenPerAnimalAndEndsAfterNineShots()
        {
            StartGame("WolfAndPigs");
            foreach (var animal in new[] { "Wolf", "Pig" }) Shoot(Of(animal));
            // Two hits and seven misses make the nine shots.
            for (int i = 0; i < 7; i++) Shoot(Miss);
            Frames(300);
            Assert.Equal(20, Score());
        }

        [Fact]
        public void GaiaForestZombiesScoreTenForTheHeadAndFiveForTheBody()
        {
            StartGame("GaiaForest", "{\"gameID\": 2, \"shots\": 6}");
            // Zombie() is looked up again for each shot, since the first one is dead by then. The
            // head zone scores 10, and one unit above the root, on the body, scores 5.
            Shoot(Zombie().hitZoneDeath.transform.position);
            Shoot(Zombie().transform.position + Vector3.up);
            for (int i = 0; i < 4; i++) Shoot(Miss);
            Frames(900);
            Assert.Equal(15, Score());
        }

        [Fact]
        public void AHeldVWithPlusRaisesTheForestsStoredMusicVolumeByOneStep()
        {
            // From 25, one step up must give 30.
            PlayerPrefs.SetInt("GaiaForestsVolumeBackgroundMusic", 25);
            StartGame("GaiaForest");
            // All three in one frame, as lines typed at once arrive: V is held through it.
            Input("down V");
            Input("key Plus");
            Input("up V");
            Frames(2);
            Assert.Equal(30, PlayerPrefs.GetInt("GaiaForestsVolumeBackgroundMusic"));
        }

        [Fact]
        public void LowPolySafariScoresTenForEachSceneAnimalAndEndsAfterTheSixthScene()
        {
            StartGame("LowPolySafari");
            foreach (var animal in new[] { "Wolf LP", "Elk_left", "Fox Default", "Boar", "Raccoon Black PA", "My_Teratorn" })
            {
                Shoot(Of(animal));
                // Another 240 frames for the next scene to come up.
                Frames(240);
            }
            Frames(300);
            Assert.Equal(60, Score());
        }

        [Fact]
        public void NerfV1ScoresTheEnemiesItsWeaponsDestroyAndEndsWhenTheBaseFalls()
        {
            StartGame("NerfV1");
            Shoot(GameObject.Find("Enemy 1").transform.position);
            Shoot(GameObject.Find("Enemy 4").transform.position);
            // At 60 frames per second this is 40 seconds.
            Frames(60 * 40);
            Assert.Equal(20, Score());
        }

        [Fact]
        public void PlayVideoPlaysAPlaylistOfExistingClipsUntilTheShotsAreUsed()
        {
            // The game splits the playlist path at its last backslash (a Windows path), so here
            // the playlist's own name holds one; its entries are absolute.
            string folder = System.IO.Directory.CreateTempSubdirectory().FullName;
            string clip = System.IO.Path.Combine(folder, "clip.mp4");
            System.IO.File.WriteAllText(clip, "");
            string playlist = System.IO.Path.Combine(folder, "videos\\list.m3u");
            System.IO.File.WriteAllLines(playlist, new[] { "#EXTM3U", clip });
            PlayerPrefs.SetString("PlayVideoM3uFilePath2", playlist);
            StartGame("PlayVideo", "{\"shots\": 6}");
            // Five of the six shots must not end the game; the sixth must end it with score 0.
            for (int i = 0; i < 5; i++)
            {
                Shoot(Miss);
                Frames(120);
            }
            Assert.Null(Score());
            Shoot(Miss);
            Frames(600);
            // The folder is deleted only after the game is over.
            System.IO.Directory.Delete(folder, true);
            Assert.Equal(0, Score());
        }

        [Fact]
        public void PlayVideoWithAMissingPlaylistEndsAtOnceWithNoScore()
        {
            // Holds a backslash, as a playlist path must, but does not exist.
            PlayerPrefs.SetString("PlayVideoM3uFilePath2", "/nonexistent\\list.m3u");
            StartGame("PlayVideo");
            Assert.Equal(0, Score());
        }

        [Fact]
        public void PlayVideoWhoseClipsAreAllMissingEndsAtOnceWithNoScore()
        {
            string folder = System.IO.Directory.CreateTempSubdirectory().FullName;
            string playlist = System.IO.Path.Combine(folder, "videos\\list.m3u");
            System.IO.File.WriteAllLines(playlist, new[] { "#EXTM3U", System.IO.Path.Combine(folder, "missing.mp4") });
            PlayerPrefs.SetString("PlayVideoM3uFilePath2", playlist);
            StartGame("PlayVideo");
            System.IO.Directory.Delete(folder, true);
            Assert.Equal(0, Score());
        }

        private static AnimatedTarget Zombie() => Object.FindObjectsOfType<AnimatedTarget>().First(t => !t.IsDie);
    }
}

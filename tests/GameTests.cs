using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Each game started from the page on the host's scene, in mouse-impact mode: clicks on its
    /// targets and off them, then the page's gameFinished.
    /// </summary>
    public class GameTests : MainSceneTest
    {
        /// <summary>
        /// Mouse clicks stand in for impacts, and the UDP port differs from the other test classes'
        /// ports.
        /// </summary>
        public GameTests() : base(mouseImpacts: true, udpPort: 45471) { }

        private static void Start(string resource, string more = "")
        {
            // more is spliced raw inside the JSON object, so it must open with a comma, e.g. ",
            // \"isVersusGame\": true". With showCountdown false, play starts without a countdown.
            Input("{\"type\": \"startGame\", \"gameControllerResource\": \"" + resource + "\", \"playerName\": \"Ann\", \"playerNameTwo\": \"Bob\", \"showCountdown\": false" + more + "}");
            Frames(2);
        }

        /// <summary>The screen pixel (origin bottom-left) a world point is seen at.</summary>
        private static Vector2 Pixel(Vector3 world)
        {
            // Viewport coordinates run 0 to 1 from the bottom-left, so 0.5 on a 1280-wide screen
            // gives x 640.
            Vector3 v = Camera.main.WorldToViewportPoint(world);
            return new Vector2(v.x * Screen.width, v.y * Screen.height);
        }

        /// <summary>
        /// Keeps a 3% margin on every edge. On 1280x720, x must lie within (38.4, 1241.6) and y
        /// within (21.6, 698.4).
        /// </summary>
        private static bool InView(Vector2 p) => p.x > 0.03f * Screen.width && p.x < 0.97f * Screen.width && p.y > 0.03f * Screen.height && p.y < 0.97f * Screen.height;

        /// <summary>The screen corner farthest from a point.</summary>
        private static Vector2 Away(Vector2 p) => new Vector2(p.x < Screen.width / 2 ? Screen.width - 5 : 5, p.y < Screen.height / 2 ? Screen.height - 5 : 5);

        /// <summary>
        /// Waits for a live, full-size target of type T in view, then clicks at its local point,
        /// or off it in the far corner when local is null, and waits out the pause after the hit.
        /// </summary>
        private static void Shoot<T>(Vector3? local) where T : HittableObject
        {
            // Polls up to 3000 frames, then throws so a missing target fails the test instead of
            // hanging it.
            for (int i = 0; i < 3000; i++)
            {
                // Scale below 0.99 skips targets still growing or shrinking. A target whose centre
                // is off screen is not clicked.
                var target = Object.FindObjectsOfType<T>().FirstOrDefault(t => t.IsEnabled && t.transform.localScale.x > 0.99f && InView(Pixel(t.transform.position)));
                if (target != null)
                {
                    // Where a flying body will be when the click is read, a frame on.
                    var body = target.GetComponent<Rigidbody>();
                    // One frame at 60 per second is 1/60 of the velocity, so 3 m/s leads the aim
                    // by 0.05. A kinematic body's velocity is not used, so it gets no lead.
                    Vector3 ahead = body != null && !body.isKinematic ? body.linearVelocity / 60f : Vector3.zero;
                    // local is in the target's own space, so an offset such as 0.17 scales and
                    // turns with the target.
                    Vector2 at = Pixel(target.transform.TransformPoint(local ?? Vector3.zero) + ahead);
                    // A miss still needs a target to exist, but the click goes to the corner
                    // farthest from it.
                    Click(local.HasValue ? at : Away(at));
                    return;
                }
                Frames(1);
            }
            throw new Exception("no " + typeof(T).Name + " in view");
        }

        private static void Click(Vector2 pixel)
        {
            EngineLoop.MouseDown(pixel);
            // 100 frames wait out the pause after each impact before the next shot.
            Frames(100);
        }

        private JObject Finished()
        {
            // Polls at most 10000 frames, 5 at a time.
            for (int i = 0; i < 2000 && Posted("gameFinished").Count == 0; i++) Frames(5);
            // Single throws if the page got gameFinished twice.
            return (JObject)Posted("gameFinished").Single()["data"];
        }

        private static readonly Vector3 Centre = Vector3.zero;

        [Fact]
        public void StaticTargetsScoreTheRingOfEachHitAndNothingForAMiss()
        {
            Start("StaticTargets");
            // Two misses, yet arrow_hits holds six entries, so misses are recorded too. The 37
            // comes from three centre hits and one at 0.17.
            foreach (Vector3? shot in new Vector3?[] { Centre, null, new Vector3(0.17f, 0, 0), Centre, null, Centre })
            {
                Shoot<ArcheryTarget>(shot);
            }
            var result = Finished();
            Assert.Equal(37, (int)result["score"]);
            Assert.Equal(6, result["arrow_hits"].Count());
            // Not a versus game, so score_two is absent.
            Assert.Null(result["score_two"]);
        }

        [Fact]
        public void MovingTargetsScoreLikeStaticOnes()
        {
            Start("MovingTargets", ", \"floatParameters\": {\"targetActiveDuration\": 20}");
            foreach (Vector3? shot in new Vector3?[] { Centre, null, Centre, new Vector3(0, 0.27f, 0), null, null }) Shoot<ArcheryTarget>(shot);
            Assert.Equal(25, (int)Finished()["score"]);
        }

        [Fact]
        public void CoinTossScoresFrontAndRingByTheirFactors()
        {
            // The expected 50 rests on these factors: front hits weigh 1.5 and ring hits 0.5.
            Start("CoinToss", ", \"floatParameters\": {\"frontHitFactor\": 1.5, \"ringHitFactor\": 0.5, \"forceFactor\": 0.2, \"gravityFactor\": 0.04}");
            foreach (Vector3? shot in new Vector3?[] { Centre, new Vector3(0.4f, 0, 0), null, Centre, null, Centre }) Shoot<FlippableCoin>(shot);
            Assert.Equal(50, (int)Finished()["score"]);
        }

        [Fact]
        public void FlyingDragonsScoreTenADragon()
        {
            Start("FlyingDragons");
            foreach (Vector3? shot in new Vector3?[] { Centre, null, Centre, Centre, null, null }) Shoot<FlyingDragon>(shot);
            Assert.Equal(30, (int)Finished()["score"]);
        }

        [Fact]
        public void RisingCoinsScoreTenInsideAndFiveOnTheRing()
        {
            Start("RisingCoins");
            foreach (Vector3? shot in new Vector3?[] { Centre, new Vector3(0.42f, 0, 0), null, Centre, null, null }) Shoot<SplitableCoin>(shot);
            Assert.Equal(25, (int)Finished()["score"]);
        }

        [Fact]
        public void CubesCostTenAnArrowAndFinish()
        {
            Start("Cubes", ", \"intParameters\": {\"width\": 3, \"height\": 2}");
            Frames(300);
            // At most ten shots, stopping once the game finishes. Shots 2, 5 and 8 go to (5, 5) as
            // misses, as does any shot with no cube in view.
            for (int shot = 0; shot < 10 && Posted("gameFinished").Count == 0; shot++)
            {
                var cube = Object.FindObjectsOfType<HittableObject>().FirstOrDefault(c => InView(Pixel(c.transform.position)));
                Click(shot % 3 == 2 || cube == null ? new Vector2(5, 5) : Pixel(cube.transform.position));
            }
            var result = Finished();
            // Every arrow, hit or miss, costs ten, so six arrows leave 40.
            Assert.Equal(100 - 10 * result["arrow_hits"].Count(), (int)result["score"]);
        }

        [Fact]
        public void BeholderVersusGivesHitsToPlayerTwoAndMissesToPlayerOneWithThePlayerTwoKeys()
        {
            Start("BeholderVersus", ", \"isVersusGame\": true");
            // Two hits and five misses: misses score 5 for player one, hits score 2 for player
            // two, and all seven arrows are listed for player one.
            foreach (Vector3? shot in new Vector3?[] { Centre, null, Centre, null, null, null, null }) Shoot<Beholder>(shot);
            var result = Finished();
            Assert.Equal(5, (int)result["score"]);
            Assert.Equal(2, (int)result["score_two"]);
            Assert.Equal("Bob", (string)result["username_two"]);
            Assert.Equal(7, result["arrow_hits"].Count());
            Assert.Empty(result["arrow_hits_two"]);
        }

        [Fact]
        public void AHeldWFromTheHostSteersTheBeholderUpTheScreen()
        {
            Start("BeholderVersus", ", \"isVersusGame\": true");
            Transform beholder = Object.FindObjectOfType<Beholder>().transform;
            float before = Pixel(beholder.position).y;
            // Held for 30 frames. Screen y grows upward, so a rise of more than 20 px means the
            // beholder went up.
            Input("down W");
            Frames(30);
            Input("up W");
            Frames(1);
            Assert.True(Pixel(beholder.position).y > before + 20, $"from {before} to {Pixel(beholder.position).y}");
        }

        [Fact]
        public void PongGoalScoresForTheServerAndEachPlayerHasTenArrows()
        {
            Start("PongGameController", ", \"isVersusGame\": true");
            var ball = GameObject.Find("Ball").transform;
            // The ball's side at start tells who serves: x below 0 is player one.
            bool playerOneServes = ball.position.x < 0;
            // Just behind the ball, pushing it toward the far goal.
            Click(Pixel(new Vector3(ball.position.x * 1.07f, 0, ball.position.z)));
            Frames(400);
            // 1 plus up to 25 clicks is enough to use up both players' ten arrows.
            for (int i = 0; i < 25 && Posted("gameFinished").Count == 0; i++) Click(Pixel(new Vector3(-ball.position.x, 0, 0)));
            var result = Finished();
            Assert.Equal(playerOneServes ? 1 : 0, (int)result["score"]);
            Assert.Equal(playerOneServes ? 0 : 1, (int)result["score_two"]);
            Assert.Equal(10, result["arrow_hits"].Count());
            Assert.Equal(10, result["arrow_hits_two"].Count());
        }

        [Fact]
        public void AShotWhileAGoalIsShownLeavesTheServeToTheOtherPlayer()
        {
            Start("PongGameController", ", \"isVersusGame\": true");
            var ball = GameObject.Find("Ball").transform;
            bool playerOneServes = ball.position.x < 0;
            Click(Pixel(new Vector3(ball.position.x * 1.07f, 0, ball.position.z)));
            // Waits up to 600 frames for the goal to be shown.
            for (int i = 0; i < 600 && GameObject.Find("GoalText") == null; i++) Frames(1);
            Assert.NotNull(GameObject.Find("GoalText"));
            // A miss on the table, far from the ball in the goal.
            Click(Pixel(new Vector3(0, 0, 6)));
            Frames(300);
            // If player one served, the ball must end on the positive-x side, and the reverse.
            Assert.Equal(playerOneServes, ball.position.x > 0);
        }

        [Fact]
        public void BrowserGamePostsEachImpactToItsPageAndScoresWhatThePageAnswers()
        {
            Start("Browser");
            for (int shot = 0; shot < 6; shot++)
            {
                // Impacts go to x 100 to 105, and the page answers scores 0 to 5, which sum to 15.
                Click(new Vector2(100 + shot, 200));
                Input("{\"type\": \"browserGameScore\", \"score\": " + shot + "}");
            }
            Assert.Equal(15, (int)Finished()["score"]);
            Assert.Equal(6, Posted("impact").Count);
            Assert.Equal(105, (int)Posted("impact").Last()["x"]);
        }

        [Fact]
        public void CancelInThePauseMenuEndsTheRunningGame()
        {
            Start("StaticTargets");
            Frames(60);
            // Escape opens the pause menu, then its cancel button is pressed.
            Input("key Escape");
            Frames(2);
            Input("press OnPauseMenuCancel");
            Frames(60);
            AssertCancelled();
        }

        [Fact]
        public void EscapeDuringTheCountdownCancelsTheGame()
        {
            // With the countdown shown, an Escape at frame 60 falls inside it.
            Input("{\"type\": \"startGame\", \"gameControllerResource\": \"StaticTargets\", \"playerName\": \"Ann\", \"showCountdown\": true}");
            Frames(60);
            Input("key Escape");
            Frames(300);
            AssertCancelled();
        }

        /// <summary>The page got gameCancelled and no result; the controller went with the game scene.</summary>
        private void AssertCancelled()
        {
            Assert.Single(Posted("gameCancelled"));
            Assert.Empty(Posted("gameFinished"));
            // No GameController may outlive the cancel.
            Assert.Empty(Object.FindObjectsOfType<GameController>());
        }
    }
}

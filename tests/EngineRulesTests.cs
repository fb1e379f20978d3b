using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Engine rules the games rest on: hits from screen points, triggers, visibility.</summary>
    public class EngineRulesTests : SceneTest
    {
        private static Camera MainCamera()
        {
            // The MainCamera tag is what lets Camera.main find this camera.
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0, 1, -10);
            return camera.GetComponent<Camera>();
        }

        private static Vector2 ScreenPoint(Vector3 world)
        {
            Vector3 v = Camera.main.WorldToViewportPoint(world);
            // Viewport coordinates run from 0 to 1, so they are scaled to the 1920 by 1080 screen.
            return new Vector2(v.x * Screen.width, v.y * Screen.height);
        }

        [Fact]
        public void AShotAtAScreenPointHitsTheNearestColliderUnderItAndTheTargetScoresByRing()
        {
            MainCamera();
            var target = new GameObject("Target", typeof(ArcheryTarget));
            target.transform.position = new Vector3(2, 1.5f, 0);
            // The camera at (0, 1, -10) looks at the target along (2, 0.5, 10). Facing the same
            // way squares the paper to the ray.
            target.transform.rotation = Quaternion.LookRotation(new Vector3(2, 0.5f, 10));
            var paper = new GameObject("TargetPaper", typeof(BoxCollider));
            paper.GetComponent<BoxCollider>().size = new Vector3(1, 1, 0.01f);
            paper.transform.SetParent(target.transform, false);
            var behind = new GameObject("Behind", typeof(SphereCollider));
            behind.transform.position = new Vector3(4, 2, 10);
            var capsule = new GameObject("Capsule", typeof(CapsuleCollider));
            capsule.transform.position = new Vector3(-3, 0, 2);

            // A point 0.12 right of the centre on the 1 by 1 paper must score 8.
            Assert.True(Physics.Raycast(Camera.main.ScreenPointToRay(ScreenPoint(target.transform.TransformPoint(new Vector3(0.12f, 0, 0)))), out var hit));
            Assert.Equal(8, hit.collider.GetComponentInParent<HittableObject>().CalculateScore(hit));
            Assert.True(Physics.Raycast(Camera.main.ScreenPointToRay(ScreenPoint(new Vector3(-3, 0.8f, 2))), out hit));
            Assert.Equal("Capsule", hit.collider.name);

            paper.GetComponent<Collider>().enabled = false;
            // The ray from the camera through (2, 1.5, 0) runs on to (4, 2, 10), doubling (2, 0.5,
            // 10). So with the paper off it hits the sphere there.
            Assert.True(Physics.Raycast(Camera.main.ScreenPointToRay(ScreenPoint(new Vector3(2, 1.5f, 0))), out hit));
            Assert.Equal("Behind", hit.collider.name);
            Assert.False(Physics.Raycast(Camera.main.ScreenPointToRay(ScreenPoint(new Vector3(0, 4, 0))), out hit));
        }

        [Fact]
        public void ABodyMovingIntoATriggerEntersItOnce()
        {
            var goal = new GameObject("GoalLeft", typeof(BoxCollider), typeof(PongTarget));
            goal.GetComponent<BoxCollider>().isTrigger = true;
            goal.transform.position = new Vector3(0, 0, 2);
            var entered = new List<string>();
            goal.GetComponent<PongTarget>().OnPongTrigger = (target, other) => entered.Add(other.name);
            // In Unity trigger events need a Rigidbody on one of the two bodies. The default
            // sphere of radius 0.5 at the origin stays clear of the box's z range of 1.5 to 2.5.
            var ball = new GameObject("Ball", typeof(SphereCollider), typeof(Rigidbody));

            Frames(5);
            Assert.Empty(entered);
            // At z = 1.8 the ball overlaps the goal, and the single entry must be reported only
            // once over five frames.
            ball.transform.position = new Vector3(0, 0, 1.8f);
            Frames(5);
            Assert.Equal(new[] { "Ball" }, entered);
        }

        [Fact]
        public void ATargetMovedOutOfViewBecomesInvisibleOnce()
        {
            MainCamera();
            var coin = new GameObject("Coin", typeof(MeshRenderer), typeof(Rigidbody), typeof(HittableObject));
            var gone = new List<GameObject>();
            coin.GetComponent<HittableObject>().OnBecameInvisibleNotifier = gone.Add;
            Frames(5);
            Assert.Empty(gone);
            // From y = 200 the coin is far outside the camera's view, so it must be reported
            // invisible exactly once.
            coin.transform.position = new Vector3(0, 200, 0);
            Frames(5);
            Assert.Equal(new[] { coin }, gone);
        }
    }
}

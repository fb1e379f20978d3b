// The game scene ("Game", loaded by the page's startGame) and one prefab per game, registered under
// its controller's class name for GameWrapper's Resources.Load. Names are those the scripts look
// up; art and sound are blank: targets are primitives with colliders, clips are empty.
using System;
using TMPro;
using UnityEngine;

namespace Host
{
    public static class GameScene
    {
        public static void Register()
        {
            EngineLoop.RegisterScene(WebView.GameSceneName, Build);

            var archeryTarget = Prefab("ArcheryTarget", typeof(ArcheryTarget), typeof(Rigidbody));
            archeryTarget.GetComponent<Rigidbody>().useGravity = false;
            Box(archeryTarget, "TargetPaper", Vector3.zero, new Vector3(1, 1, 0.02f));
            Controller<StaticTargets>().SpawnPrefab = archeryTarget;
            Controller<MovingTargets>().SpawnPrefab = archeryTarget;

            Controller<CoinToss>().SpawnPrefab = FlippableCoin();
            Controller<FlyingDragons>(out var dragons).SpawnPrefab = Dragon();
            var rock = Sphere(dragons, "PowerUpRock", Vector3.zero, 1, typeof(AudioSource), typeof(HittablePowerUp)).gameObject;
            Part(rock, "ActiveEffects", Vector3.zero, typeof(ParticleSystem));
            Part(rock, "DestroyEffects", Vector3.zero, typeof(ParticleSystem));

            var risingCoins = Controller<RisingCoins>(out var risingRoot);
            risingCoins.SpawnPrefab = SplitableCoin();
            risingCoins.NailPrefab = Prefab("Nail");
            Part(risingRoot, "WoodenTargetWall", new Vector3(2, 2, 0));

            var cubes = Controller<Cubes>(out var cubesRoot);
            Part(cubesRoot, "Cubes", Vector3.zero);
            Box(cubesRoot, "Floor", new Vector3(0, -0.5f, 0), new Vector3(60, 1, 60));
            cubes.CubePrefab = Prefab("Cube", typeof(Rigidbody), typeof(HittableObject));
            AddBox(cubes.CubePrefab, Vector3.one);
            // Blank art: one base material slot, left empty.
            cubes.BaseMaterials = new System.Collections.Generic.List<Material> { null };
            cubes.cubeDestroyEffect = Prefab("CubeDestroyEffect");

            Controller<BeholderVersus>(out var beholderRoot);
            var beholder = Sphere(beholderRoot, "Beholder", new Vector3(0, 4, 0), 0.5f, typeof(Rigidbody), typeof(Animator), typeof(AudioSource)).gameObject.AddComponent<Beholder>();
            beholder.GetComponent<Rigidbody>().useGravity = false;
            beholder.WallImpactSounds = beholder.HitSounds = beholder.MissSounds = Clips();

            Pong();

            // The web-page game: its page is a web view of its own.
            Controller<Browser>(out var browserRoot);
            Part(browserRoot, "CanvasWebViewPrefab", Vector3.zero, typeof(Vuplex.WebView.CanvasWebViewPrefab));
        }

        /// <summary>
        /// The wrapper with its panels, the scoreboard, and the main camera below a CameraOrbit,
        /// looking along +x and down at the table of the pong game, where the coins rise and the
        /// Beholder flies.
        /// </summary>
        private static void Build()
        {
            var wrapper = new GameObject("GameWrapper");
            Part(Part(wrapper, "GameOverlayCanvas", Vector3.zero), "FpsDisplay", Vector3.zero, typeof(TextMeshProUGUI), typeof(FpsDisplay));
            var countdown = Part(wrapper, "Countdown", Vector3.zero);
            foreach (var text in new[] { "TextUsername", "TextPlayerOne", "TextPlayerTwo", "Number" }) Part(countdown, text, Vector3.zero, typeof(TextMeshProUGUI));
            Part(wrapper, "SpecialModeOverlayCanvas", Vector3.zero);
            wrapper.AddComponent<GameWrapper>();
            new GameObject("Scoreboard", typeof(ScoreboardController));
            var camera = Part(new GameObject("CameraOrbit", typeof(CameraOrbit)), "Main Camera", new Vector3(-20, 16, 0), typeof(Camera));
            camera.transform.localRotation = Quaternion.Euler(40, 90, 0);
            camera.tag = "MainCamera";
        }

        private static GameObject FlippableCoin()
        {
            var coin = Prefab("FlippableCoin", typeof(Rigidbody), typeof(MeshRenderer), typeof(FlippableCoin));
            coin.GetComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(1, 1, 0.1f));
            // The coin's +z faces the camera: the front is the side seen first.
            Box(coin, "Ring", Vector3.zero, new Vector3(1, 1, 0.04f));
            Box(coin, "Front", new Vector3(0, 0, 0.03f), new Vector3(0.6f, 0.6f, 0.02f));
            Box(coin, "Back", new Vector3(0, 0, -0.03f), new Vector3(0.6f, 0.6f, 0.02f));
            return coin;
        }

        private static GameObject Dragon()
        {
            var dragon = Prefab("FlyingDragon", typeof(Rigidbody), typeof(AudioSource), typeof(Animator), typeof(FlyingDragon));
            dragon.GetComponent<Rigidbody>().isKinematic = true;
            // It flies along its +z.
            AddBox(dragon, new Vector3(1, 0.5f, 1.5f));
            var script = dragon.GetComponent<FlyingDragon>();
            script.DragonEntrySound = script.DragonDeflateSound = Clips();
            script.PopEffectPrefab = Prefab("PopEffect");
            return dragon;
        }

        private static GameObject SplitableCoin()
        {
            var coin = Prefab("SplitableCoin", typeof(SplitableCoin));
            // Both parts start as triggers without gravity; the coin's +z points away from the camera.
            foreach (var part in new Collider[] { Box(coin, "Ring", Vector3.zero, new Vector3(1, 1, 0.1f)), Sphere(coin, "Inner", new Vector3(0, 0, -0.1f), 0.25f) })
            {
                part.isTrigger = true;
                part.gameObject.AddComponent<Rigidbody>().useGravity = false;
            }
            return coin;
        }

        /// <summary>
        /// A table in the x-z plane (layer 9, the only layer the game's raycast sees) with a goal
        /// at each end, the end walls beside the goals, side walls and the ball.
        /// </summary>
        private static void Pong()
        {
            Controller<PongGameController>(out var root);
            var table = Part(root, "Table", Vector3.zero);
            var surface = Box(table, "Surface", new Vector3(0, -0.1f, 0), new Vector3(26, 0.2f, 18), typeof(HittableObject)).gameObject;
            surface.layer = 9;
            foreach (int side in new[] { -1, 1 })
            {
                Box(table, side < 0 ? "BorderLeft" : "BorderRight", new Vector3(13.5f * side, 1, 0), new Vector3(1, 2, 18));
                Box(table, "SideWall", new Vector3(0, 1, 9.5f * side), new Vector3(28, 2, 1));
                var goal = Box(root, side < 0 ? "GoalLeft" : "GoalRight", new Vector3(12.5f * side, 1, 0), Vector3.one, typeof(PongTarget));
                goal.isTrigger = true;
                goal.transform.localScale = new Vector3(1, 2, 18);
            }
            Part(root, "GoalText", new Vector3(0, 3, 0));
            var ball = Sphere(root, "Ball", new Vector3(-7, 0.5f, 0), 0.5f, typeof(Rigidbody)).gameObject;
            Part(ball, "Light", Vector3.zero, typeof(Light));
        }

        /// <summary>A prefab (registered before its scripts are added, so none wakes up).</summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = EngineLoop.RegisterPrefab(new GameObject(name));
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        private static T Controller<T>() where T : Component => Controller<T>(out _);

        /// <summary>The controller's prefab, loadable under the controller's class name.</summary>
        private static T Controller<T>(out GameObject root) where T : Component
        {
            root = new GameObject(typeof(T).Name);
            EngineLoop.RegisterResource(typeof(T).Name, root);
            return root.AddComponent<T>();
        }

        private static GameObject Part(GameObject parent, string name, Vector3 position, params Type[] components)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = position;
            foreach (var type in components) part.AddComponent(type);
            return part;
        }

        private static BoxCollider Box(GameObject parent, string name, Vector3 position, Vector3 size, params Type[] components) =>
            AddBox(Part(parent, name, position, components), size);

        /// <summary>A box collider with a renderer of its size, for the scripts that read renderer bounds or materials.</summary>
        private static BoxCollider AddBox(GameObject go, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            go.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, size);
            return box;
        }

        private static SphereCollider Sphere(GameObject parent, string name, Vector3 position, float radius, params Type[] components)
        {
            var sphere = Part(parent, name, position, components).AddComponent<SphereCollider>();
            sphere.radius = radius;
            sphere.gameObject.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * radius * 2);
            return sphere;
        }

        private static AudioClip[] Clips() => new[] { new AudioClip() };
    }
}

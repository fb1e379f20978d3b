// Stand-in for the engine's renderers, materials, lights, animation, sound and particles. Nothing
// is drawn, animated or played: each keeps the state the scripts set. Renderers have bounds (a
// unit cube around the object unless localBounds says otherwise) for visibility and mesh colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal Material() { }

        public Material(Material source)
        {
            name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }

        public Color color
        {
            get { return properties.TryGetValue("_Color", out var c) ? (Color)c : Color.white; }
            set { SetColor("_Color", value); }
        }

        public void SetColor(string name, Color value) => properties[name] = value;

        public void SetFloat(string name, float value) => properties[name] = value;
    }

    public class Renderer : Component
    {
        private Material sharedMaterial;
        [NonSerialized] private bool ownsMaterial;
        [NonSerialized] internal bool wasVisible;

        public bool enabled { get; set; } = true;

        /// <summary>The box of the mesh in the object's own space.</summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        /// <summary>The world-space box around the renderer.</summary>
        public Bounds bounds => Bounds.FromPoints(Bounds.Corners(transform, localBounds.center, localBounds.extents));

        /// <summary>The renderer's own copy of its material, made at the first read.</summary>
        public Material material
        {
            get
            {
                if (!ownsMaterial) sharedMaterial = sharedMaterial != null ? new Material(sharedMaterial) : new Material();
                ownsMaterial = true;
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                ownsMaterial = true;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];

        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, value); }
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class CanvasRenderer : Component { }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None, Hard, Soft }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public float spotAngle { get; set; } = 30f;
    }

    public enum HumanBodyBones { Head = 10 }

    public class Avatar : Object
    {
        public bool isValid { get; set; }
        public bool isHuman { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal string stateName;

        public bool IsName(string name) => stateName == name;
    }

    /// <summary>Keeps parameters and the state last played; there is no state machine.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        private string state = "";

        public float speed { get; set; } = 1f;

        public Avatar avatar { get; set; }

        public bool isHuman => avatar != null && avatar.isHuman;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);

        public void SetBool(int id, bool value) => parameters[id] = value;

        public void Play(string stateName) => state = stateName;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { stateName = state };

        /// <summary>The avatar maps a bone to the descendant named after it.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (!isHuman) return null;
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString());
        }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        internal bool isPlaying;

        /// <summary>
        /// Play marks the source as playing even when clip is null, unlike the engine, where a
        /// source without a clip does not play.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) { }
    }

    public class ParticleSystem : Component
    {
        private float systemDuration = 5f;
        private float shapeRadius = 1f;
        /// <summary>
        /// A new system starts stopped here until Play is called. In the engine a particle system
        /// plays on awake by default.
        /// </summary>
        internal bool isPlaying;

        public MainModule main => new MainModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public float duration => system.systemDuration;
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system) { this.system = system; }

            public float radius
            {
                get { return system.shapeRadius; }
                set { system.shapeRadius = value; }
            }
        }
    }
}

// Stand-in for the engine's UnityEngine.Object: names, the "fake null" of a destroyed object,
// Destroy at the end of the frame, and the scene-wide lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        private string objectName = "";

        // True once the engine has really destroyed the object (at the end of the frame).
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public override string ToString() => $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        public override int GetHashCode() => instanceId;

        private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = IsAlive(a), bAlive = IsAlive(b);
            if (!aAlive || !bAlive) return !aAlive && !bAlive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        // Called by the loop when the object's destruction takes effect.
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Clone(original, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloning.Clone(original, null, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloning.Clone(original, (position, rotation), null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloning.Clone(original, (position, rotation), parent);

        public static void DontDestroyOnLoad(Object target)
        {
            // One scene lives for the whole run, so every object already survives.
        }

        public static Object FindObjectOfType(Type type)
        {
            return EngineLoop.FindComponents(type, false).FirstOrDefault();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return EngineLoop.FindComponents(typeof(T), false).OfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineLoop.FindComponents(typeof(T), false).OfType<T>().ToArray();
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return EngineLoop.FindComponents(typeof(T), findObjectsInactive == FindObjectsInactive.Include).OfType<T>().FirstOrDefault();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindObjectOfType<T>();
        }
    }
}

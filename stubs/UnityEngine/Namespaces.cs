// Stand-in for engine namespaces that src/ only imports: one placeholder type each, so the
// using directives resolve.
namespace UnityEngine.SceneManagement { internal static class Placeholder { } }
namespace UnityEngine.EventSystems { internal static class Placeholder { } }
namespace UnityEngine.Rendering.PostProcessing { internal static class Placeholder { } }
namespace UnityEngine.Networking { internal static class Placeholder { } }
namespace UnityEngine.Profiling { internal static class Placeholder { } }
namespace UnityEngine.Assertions { internal static class Placeholder { } }

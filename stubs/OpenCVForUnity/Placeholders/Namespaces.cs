// Stand-in for the OpenCV for Unity namespaces that src/ imports without using anything from them:
// one placeholder type each, so the using directives resolve.
namespace OpenCVForUnity { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.ObjdetectModule { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.UnityUtils.Helper { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.PhotoModule { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.Features2dModule { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.XimgprocModule { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.DnnModule { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.UnityIntegration { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.ContribModule { internal static class NamespacePlaceholder { } }
namespace OpenCVForUnity.Aruco { internal static class NamespacePlaceholder { } }

// A plain stand-in for the Unity engine: the code only names these namespaces in `using` directives.
namespace UnityEngine.TextCore
{
    internal static class TextCoreNamespace { }
}

namespace UnityEngine.TextCore.Text
{
    internal static class TextNamespace { }
}

namespace UnityEngine.Rendering
{
    internal static class RenderingNamespace { }
}

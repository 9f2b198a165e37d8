// Stand-in for the native bridge library DotNetROCSharp, which the host ships beside HBDotNet and
// which can't be had here. HBDotNet only names its namespace, so it holds one empty type.
namespace DotNetROCSharp
{
    internal class Placeholder
    {
    }
}

// Stand-in for the library's extension-method namespace; the plug-in imports it but calls none of it.
namespace Jotunn.Extensions
{
    public static class ObjectExtensions
    {
    }
}

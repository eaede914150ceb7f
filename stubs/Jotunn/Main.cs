// Stand-in for the modding library's main plug-in: only its GUID, which plug-ins name as their dependency.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

// Stand-in for the library's record of which plug-ins the server runs. Loopback: the server is this
// process, so it runs exactly the plug-ins loaded here.
using BepInEx.Bootstrap;

namespace Jotunn.Utils
{
    public static class ModCompatibility
    {
        public static bool IsModuleOnServer(string guid)
        {
            return Chainloader.PluginInfos.ContainsKey(guid);
        }
    }
}

// Stand-in for the library's network registry: hands out the named custom RPCs.
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        public readonly Dictionary<string, CustomRPC> RPCs = new();

        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            RPCs[name] = rpc;
            return rpc;
        }
    }
}

// Stand-in for the library's custom RPC: packages sent to the server go to the server handler, packages sent
// to any other peer go to the client handler, both in this process (single-process loopback).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public readonly string Name;
        public readonly Func<long, ZPackage, IEnumerator> OnServerReceive;
        public readonly Func<long, ZPackage, IEnumerator> OnClientReceive;

        public CustomRPC(string name, Func<long, ZPackage, IEnumerator> onServerReceive, Func<long, ZPackage, IEnumerator> onClientReceive)
        {
            Name = name;
            OnServerReceive = onServerReceive;
            OnClientReceive = onClientReceive;
        }

        public void SendPackage(long target, ZPackage package)
        {
            bool toServer = ZNet.instance != null && (ZNet.instance.IsServer()
                ? target == ZNet.GetUID()
                : ZNet.instance.GetServerPeer() != null && ZNet.instance.GetServerPeer().m_uid == target);
            Func<long, ZPackage, IEnumerator> handler = toServer ? OnServerReceive : OnClientReceive;
            if (handler != null)
            {
                // Each receiver reads its own copy from the start, as if it came off the wire.
                Run(handler(ZNet.GetUID(), new ZPackage(package.GetArray())));
            }
        }

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (ZNetPeer peer in peers)
            {
                SendPackage(peer.m_uid, package);
            }
        }

        // Runs a handler coroutine to its end at once, nested coroutines included.
        private static void Run(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
            }
        }
    }
}

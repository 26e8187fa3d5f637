// Stand-in for Unity.Netcode (Unity's Netcode for GameObjects), which no registry serves.
// One host: it is the server and owns everything, and an RPC is a plain call that runs at once.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => true;
        public bool IsOwner => true;
    }

    public class NetworkObject : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }
}

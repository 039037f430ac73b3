// Stand-in for Unity's Netcode (Unity.Netcode) and Unity.Collections, which are not here: one host
// with no clients. A named message goes straight to the handlers registered under its name, and
// what is sent to the clients is kept in NetworkManager.Sent, so the host can show it.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Reliable,
    }

    // Set by the host.
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer { get; set; }
        public bool IsSpawned { get; set; }
    }

    public class NetworkObject : MonoBehaviour
    {
        // There are no clients to show it to.
        public void Spawn(bool destroyWithScene = false)
        {
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();

        // What went to the clients, one line a message or call.
        public List<string> Sent { get; } = new List<string>();

        private void Awake() => Singleton = this;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        // Every peer gets it, the host too, from the host's client id 0.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.Reliable)
        {
            NetworkManager.Singleton?.Sent.Add(messageName);
            if (_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
            {
                handler(0, new FastBufferReader(messageStream.ToArray()));
            }
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _bytes;

        public FastBufferWriter(int size, Collections.Allocator allocator)
        {
            _bytes = new MemoryStream(size);
        }

        public void WriteValueSafe(float value) => _bytes.Write(BitConverter.GetBytes(value), 0, sizeof(float));

        public byte[] ToArray() => _bytes.ToArray();

        public void Dispose() => _bytes.Dispose();
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _bytes;
        private int _at;

        public FastBufferReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public void ReadValueSafe(out float value)
        {
            value = BitConverter.ToSingle(_bytes, _at);
            _at += sizeof(float);
        }
    }
}

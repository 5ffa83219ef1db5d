// Stand-in for R2API's prefab and networking modules: cloning a prefab, registering network
// prefabs and message types, and sending a message to the host's own client.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        private static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        // The clone is a prefab too: not in the scene, so its components wake only when it is
        // instantiated.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            GameObject clone = GameObject.Clone(g, null, true);
            clone.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!networkPrefabs.Contains(prefab)) networkPrefabs.Add(prefab);
        }
    }

    public static class NetworkingAPI
    {
        internal static readonly Dictionary<Type, Func<INetMessage>> messageTypes = new Dictionary<Type, Func<INetMessage>>();

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            messageTypes[typeof(TMessage)] = () => new TMessage();
        }
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination
    {
        Clients = 1,
        Server = 2
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        // The message travels as bytes: serialized, read back into a new message of its
        // registered type and received there. The host has one client, its own.
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!NetworkingAPI.messageTypes.TryGetValue(message.GetType(), out Func<INetMessage> create))
                throw new InvalidOperationException("Message type not registered: " + message.GetType());
            NetworkWriter writer = new NetworkWriter();
            message.Serialize(writer);
            INetMessage received = create();
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }
}

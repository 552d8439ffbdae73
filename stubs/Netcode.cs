// Stand-in for Unity's Netcode for GameObjects: the players of one shared game are NetworkManager
// objects in this one process, and named messages go from the host to its guests' handlers.
// Nothing crosses a real network.
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public enum NetworkDelivery
{
    ReliableFragmentedSequenced,
}

public class NetworkManager : MonoBehaviour
{
    private readonly List<NetworkManager> guests = new();
    private readonly Queue<(string name, byte[] data)> inbox = new();
    private NetworkManager host;

    // The frames that the engine runs are this player's: only its messages come in.
    static NetworkManager() => Engine.EarlyUpdate += () => Singleton?.Receive();

    public NetworkManager() : base(Engine.NewPointer()) { }

    /// <summary>This player's.</summary>
    public static NetworkManager Singleton { get; set; }

    public bool IsListening { get; private set; }
    public bool IsServer { get; private set; }
    public CustomMessagingManager CustomMessagingManager { get; private set; }

    public void StartHost() => Start(server: true);

    /// <summary>Joins the game that <paramref name="hostManager"/> hosts.</summary>
    public void StartClient(NetworkManager hostManager)
    {
        Start(server: false);
        host = hostManager;
        host.guests.Add(this);
    }

    public void Shutdown()
    {
        IsListening = IsServer = false;
        CustomMessagingManager = null;
        host?.guests.Remove(this);
        host = null;
        guests.Clear();
        inbox.Clear();
    }

    private void Start(bool server)
    {
        IsListening = true;
        IsServer = server;
        CustomMessagingManager = new CustomMessagingManager(this);
    }

    internal void SendToGuests(string name, byte[] data)
    {
        foreach (var guest in guests) guest.inbox.Enqueue((name, data));
    }

    /// <summary>What has arrived reaches the handler registered under its name.</summary>
    private void Receive()
    {
        while (inbox.TryDequeue(out var message))
            CustomMessagingManager?.Deliver(message.name, new FastBufferReader(message.data));
    }
}

public class CustomMessagingManager
{
    private readonly NetworkManager owner;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        => owner.SendToGuests(messageName, messageStream.ToArray());

    /// <summary>A message under a name with no handler is dropped.</summary>
    internal void Deliver(string name, FastBufferReader reader)
    {
        // The host's client id is 0.
        if (handlers.TryGetValue(name, out var handler)) handler(0, reader);
    }
}

/// <summary>A buffer of fixed size: a string goes in as its length, then each char at two bytes
/// (one with oneByteChars).</summary>
public sealed class FastBufferWriter : IDisposable
{
    private readonly byte[] buffer;
    private int position;

    public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];

    public void WriteValueSafe(string s, bool oneByteChars = false)
    {
        var charSize = oneByteChars ? 1 : 2;
        if (position + 4 + s.Length * charSize > buffer.Length)
            throw new OverflowException("Writing past the end of the buffer");
        BitConverter.TryWriteBytes(buffer.AsSpan(position), s.Length);
        position += 4;
        foreach (var c in s)
        {
            buffer[position++] = (byte)c;
            if (!oneByteChars) buffer[position++] = (byte)(c >> 8);
        }
    }

    internal byte[] ToArray() => buffer[..position];

    public void Dispose() { }
}

public sealed class FastBufferReader
{
    private readonly byte[] buffer;
    private int position;

    internal FastBufferReader(byte[] data) => buffer = data;

    public void ReadValueSafe(out string s, bool oneByteChars = false)
    {
        var charSize = oneByteChars ? 1 : 2;
        if (position + 4 > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
        var length = BitConverter.ToInt32(buffer, position);
        position += 4;
        if (length < 0 || position + length * charSize > buffer.Length)
            throw new OverflowException("Reading past the end of the buffer");
        var text = new StringBuilder(length);
        for (var i = 0; i < length; i++, position += charSize)
            text.Append(oneByteChars ? (char)buffer[position] : (char)(buffer[position] | buffer[position + 1] << 8));
        s = text.ToString();
    }
}

public class NetworkBehaviour
{
    public enum __RpcExecStage
    {
        None,
        Server,
    }

    /// <summary>Which side's execution of an RPC is running.</summary>
    public __RpcExecStage __rpc_exec_stage;
}

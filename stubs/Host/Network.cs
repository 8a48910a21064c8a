// Stands in for Vintage Story's network channels: messages numbered by registration order, serialised with
// protobuf-net and handed to the other side's thread.
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace StandIn;

/// <summary>A channel's message types and handlers on one side; a message's number is its type's place in the registration order.</summary>
internal abstract class Channel
{
    private readonly List<Type> types = [];
    private readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = [];

    protected void Register<T>() => types.Add(typeof(T));

    protected void Handle<T>(Action<IServerPlayer, T> handler) => handlers[typeof(T)] = (from, message) => handler(from, (T)message);

    protected (int Number, byte[] Bytes) Serialise<T>(T message)
    {
        var number = types.IndexOf(typeof(T));
        if (number < 0) throw new InvalidOperationException($"{typeof(T).Name} is no registered message type of this channel.");
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        return (number, stream.ToArray());
    }

    /// <summary>Reads the bytes as the type this side registered under the number; what this side has no type or handler for is dropped.</summary>
    public void Receive(int number, byte[] bytes, IServerPlayer from)
    {
        if (number >= types.Count || !handlers.TryGetValue(types[number], out var handler)) return;
        using var stream = new MemoryStream(bytes);
        handler(from, Serializer.NonGeneric.Deserialize(types[number], stream));
    }
}

internal sealed class ServerNetwork(StandInGame game) : IServerNetworkAPI
{
    private readonly Dictionary<string, ServerChannel> channels = new(StringComparer.Ordinal);

    public IServerNetworkChannel RegisterChannel(string channelName) => channels[channelName] = new ServerChannel(game, channelName);

    public void Receive(string channel, int number, byte[] bytes, IServerPlayer from) => channels.GetValueOrDefault(channel)?.Receive(number, bytes, from);

    private sealed class ServerChannel(StandInGame game, string name) : Channel, IServerNetworkChannel
    {
        public IServerNetworkChannel RegisterMessageType<T>()
        {
            Register<T>();
            return this;
        }

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            Handle<T>((from, message) => handler(from, message));
            return this;
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            var (number, bytes) = Serialise(message);
            foreach (var player in players) game.ToClient(player, name, number, bytes);
        }
    }
}

internal sealed class ClientNetwork(StandInGame game) : IClientNetworkAPI
{
    private readonly Dictionary<string, ClientChannel> channels = new(StringComparer.Ordinal);

    public IClientNetworkChannel RegisterChannel(string channelName) => channels[channelName] = new ClientChannel(game, channelName);

    public void Receive(string channel, int number, byte[] bytes, IServerPlayer from) => channels.GetValueOrDefault(channel)?.Receive(number, bytes, from);

    private sealed class ClientChannel(StandInGame game, string name) : Channel, IClientNetworkChannel
    {
        /// <summary>
        /// This stub counts only whether the game has joined, whatever this channel's name, unlike
        /// the game, where it is true only when the server also listens on this channel.
        /// </summary>
        public bool Connected => game.Joined;

        public IClientNetworkChannel RegisterMessageType<T>()
        {
            Register<T>();
            return this;
        }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            Handle<T>((_, message) => handler(message));
            return this;
        }

        public void SendPacket<T>(T message)
        {
            var (number, bytes) = Serialise(message);
            game.ToServer(name, number, bytes);
        }
    }
}

// Stand-in for Photon PUN and Realtime and the game's packet layer, written for this project from
// what its code calls. Nothing reaches a server: the room state is set by the host, and each send
// is recorded and printed.
using System;
using System.Collections.Generic;
using Photon.Realtime;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
        public bool IsInactive { get; set; }
        public override string ToString() => "#" + ActorNumber;
    }

    public sealed class Room
    {
        public Room(string name) { Name = name; }
        public string Name { get; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo { }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; set; }
        public static Room CurrentRoom { get; set; }
        public static Player MasterClient { get; set; }
        public static bool OfflineMode { get; set; }
        // Whether the connection takes sends; a send fails while it is down.
        public static bool IsConnected { get; set; } = true;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
    }

    public sealed class PhotonView : UnityEngine.MonoBehaviour
    {
        public static readonly List<string> Sent = new();
        public Player Owner;
        public int ViewID;
        public bool IsMine => Owner != null && Owner == PhotonNetwork.LocalPlayer;

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => Record(methodName, target, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => Record(methodName, targetPlayer, parameters);

        private void Record(string method, object to, object[] parameters)
        {
            string line = $"RPC {method} to {to}: [{string.Join(", ", parameters)}]";
            Sent.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace Zorro.PhotonUtility
{
    public abstract class CustomCommandPackage<T> where T : Enum { }

    public static class CustomCommands<T> where T : Enum
    {
        public static readonly List<(CustomCommandPackage<T> Package, RaiseEventOptions Options)> Sent = new();

        // Declined, as Photon's raise does, when the client is not in a room or not connected.
        public static bool SendPackage(CustomCommandPackage<T> package, RaiseEventOptions options)
        {
            if (!Photon.Pun.PhotonNetwork.InRoom || !Photon.Pun.PhotonNetwork.IsConnected) return false;
            Sent.Add((package, options));
            string to = options.TargetActors is { } actors ? "actors " + string.Join(",", actors) : options.Receivers.ToString();
            Console.WriteLine($"Photon send to {to}: {package}");
            return true;
        }
    }
}

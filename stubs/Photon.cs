// Stand-in for Photon PUN and Photon Realtime (no server, nothing leaves the machine): a room is a folder on this
// machine. An event raised for another actor is appended, in order, to that actor's file in the folder; a program that
// joined the same folder as that actor delivers those events, in order, to its EventReceived callbacks when Service
// runs (the host program calls it every frame). RpcTarget.All runs the named method on the local object at once.
// Player properties stay in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public sealed class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out object value) ? value : null; set => base[key] = value; }
    }

    public sealed class EventData
    {
        public byte Code { get; internal set; }
        public int Sender { get; internal set; }
        public object CustomData { get; internal set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new();
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
        public bool IsInactive { get; set; }
        public Hashtable CustomProperties { get; } = new();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }

    public sealed class Room
    {
        public Room(string folder) { Folder = folder; }
        public string Folder { get; }
        public Dictionary<int, Player> Players { get; } = new();
        public int MasterClientId { get; } = 1;
    }

    public sealed class RaiseEventOptions
    {
        public int[] TargetActors;
    }

    public sealed class LoadBalancingClient
    {
        private long read;
        public event Action<EventData> EventReceived;

        /// <summary>Delivers the events written for the local actor since the last call.</summary>
        public void Service()
        {
            if (Photon.Pun.PhotonNetwork.CurrentRoom is not { } room) return;
            string path = Inbox(room, Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber);
            if (!File.Exists(path)) return;
            string[] lines;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = read;
                string text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                int end = text.LastIndexOf('\n') + 1;
                read += Encoding.UTF8.GetByteCount(text[..end]);
                lines = text[..end].Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
            foreach (string line in lines)
            {
                string[] parts = line.Split(' ');
                EventReceived?.Invoke(new EventData { Sender = int.Parse(parts[0]), Code = byte.Parse(parts[1]), CustomData = parts.Skip(2).Select(Decode).ToArray() });
            }
        }

        internal void Reset() => read = 0;

        internal static string Inbox(Room room, int actor) => Path.Combine(room.Folder, actor + ".events");

        internal static string Encode(object value) => value switch
        {
            null => "-",
            string text => "s" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)),
            int number => "i" + number,
            bool flag => flag ? "t" : "f",
            byte[] bytes => "b" + Convert.ToBase64String(bytes),
            _ => throw new NotSupportedException("Photon stand-in cannot send " + value.GetType()),
        };

        private static object Decode(string item) => item[0] switch
        {
            's' => Encoding.UTF8.GetString(Convert.FromBase64String(item[1..])),
            'i' => int.Parse(item[1..]),
            't' => true,
            'f' => false,
            'b' => Convert.FromBase64String(item[1..]),
            _ => null,
        };
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom is not null;
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient => CurrentRoom?.Players.GetValueOrDefault(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => InRoom && LocalPlayer.ActorNumber == CurrentRoom.MasterClientId;
        public static LoadBalancingClient NetworkingClient { get; } = new();

        /// <summary>
        /// Joins the room kept in folder as the given actor; actor 1 is the master and opens the room, clearing the
        /// events of an earlier room in that folder.
        /// </summary>
        public static void JoinRoom(string folder, int actor)
        {
            Directory.CreateDirectory(folder);
            if (actor == 1) foreach (string old in Directory.GetFiles(folder, "*.events")) File.Delete(old);
            CurrentRoom = new Room(folder);
            CurrentRoom.Players[1] = new Player(1);
            CurrentRoom.Players[actor] = LocalPlayer = CurrentRoom.Players.GetValueOrDefault(actor) ?? new Player(actor);
            NetworkingClient.Reset();
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            string items = string.Concat(((object[])eventContent).Select(item => " " + LoadBalancingClient.Encode(item)));
            foreach (int actor in raiseEventOptions.TargetActors ?? CurrentRoom.Players.Keys.Where(a => a != LocalPlayer.ActorNumber).ToArray())
                File.AppendAllText(LoadBalancingClient.Inbox(CurrentRoom, actor), LocalPlayer.ActorNumber + " " + eventCode + items + "\n");
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
                if (component.GetType().GetMethod(methodName, Any) is { } method)
                {
                    method.Invoke(component, parameters);
                    return;
                }
            throw new MissingMethodException(methodName);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Nightmare.REPO.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Nightmare.REPO.UpgradeShare;

internal enum HistorySend { None, Heartbeat, Full }

/// <summary>
/// Carries each client's own statistics from the host over Photon. The host sends every other present player its
/// snapshot, to that player's actor only, with the player's Steam ID as token; a client keeps the latest one from the
/// room's master in its inbox.
/// </summary>
internal sealed class ShareLink : IDisposable
{
    private const byte EventCode = 187;
    /// <summary>
    /// The player property by which a receiver announces that it runs this link (heartbeats instead of a full snapshot
    /// every 4 s).
    /// </summary>
    private const string ModernProperty = "nm.upgradeshare.history";
    private readonly Plugin plugin;
    private readonly Dictionary<string, HistoryDelivery> deliveries = new();
    private readonly HistoryInbox inbox = new();
    private int master;
    private bool announced;

    internal ShareLink(Plugin plugin)
    {
        this.plugin = plugin;
        PhotonNetwork.NetworkingClient.EventReceived += Receive;
    }

    internal void Tick()
    {
        int currentMaster = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0;
        // Leaving the room or a new master starts over; what arrived before the first master was noted stays.
        if (currentMaster != master)
        {
            if (master != 0)
            {
                inbox.Clear();
                deliveries.Clear();
                announced = false;
            }
            master = currentMaster;
        }
        if (!PhotonNetwork.InRoom) return;
        if (!announced) announced = PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [ModernProperty] = true });
        if (!GameBridge.Host) return;
        Dictionary<string, PlayerAvatar> players = GameBridge.Players();
        foreach (string gone in deliveries.Keys.Where(id => !players.ContainsKey(id)).ToArray()) deliveries.Remove(gone);
        float now = Time.unscaledTime;
        foreach (KeyValuePair<string, PlayerAvatar> pair in players)
        {
            int actor = GameBridge.ConnectionId(pair.Value);
            if (pair.Key == GameBridge.LocalId || actor <= 0) continue;
            UpgradeHistorySnapshot snapshot = plugin.ReadWireHistory(pair.Key);
            if (snapshot is null) continue;
            if (!deliveries.TryGetValue(pair.Key, out HistoryDelivery delivery)) deliveries[pair.Key] = delivery = new HistoryDelivery();
            bool modern = PhotonNetwork.CurrentRoom.Players.TryGetValue(actor, out Player receiver) && receiver.CustomProperties[ModernProperty] is true;
            HistorySend kind = delivery.Due(snapshot, now, modern);
            if (kind == HistorySend.None) continue;
            int sequence = kind == HistorySend.Full ? delivery.Sequence + 1 : delivery.Sequence;
            byte[] data = kind == HistorySend.Full ? HistoryProtocol.Encode(snapshot) : null;
            PhotonNetwork.RaiseEvent(EventCode, new object[] { pair.Key, sequence, data }, new RaiseEventOptions { TargetActors = [actor] }, SendOptions.SendReliable);
            delivery.Sent(snapshot, sequence, now, kind);
        }
    }

    private void Receive(EventData photonEvent)
    {
        if (photonEvent.Code != EventCode || photonEvent.CustomData is not object[] { Length: 3 } content
            || content[0] is not string token || content[1] is not int sequence) return;
        int currentMaster = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
        if (content[2] is byte[] data) inbox.Accept(photonEvent.Sender, currentMaster, token, GameBridge.LocalId, sequence, data, Time.unscaledTime);
        else inbox.Touch(photonEvent.Sender, currentMaster, token, GameBridge.LocalId, sequence, Time.unscaledTime);
    }

    /// <summary>
    /// Only the local player's own statistics come from the host.
    /// </summary>
    internal UpgradeHistorySnapshot Read(string player) =>
        player.Length > 0 && player == GameBridge.LocalId ? inbox.Current(Time.unscaledTime) : null;

    public void Dispose() => PhotonNetwork.NetworkingClient.EventReceived -= Receive;
}

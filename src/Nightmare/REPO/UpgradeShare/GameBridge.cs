/*
 * Reads and drives the game's upgrade and player state through reflection and the game's
 * singletons for the upgrade-sharing feature. Readiness properties gate work on host status,
 * synced stats, a generated level and each player's spawn, loading and network state. Discover
 * builds UpgradeType records from the stats manager's "playerUpgrade" dictionaries and REPOLib's
 * registry. ItemKey and Grant then use those records, and Grant works only on the host for types
 * whose Problem text is empty.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Nightmare.REPO.Core;
using Nightmare.REPO.Localization;
using Photon.Pun;
using UnityEngine;

namespace Nightmare.REPO.UpgradeShare;

internal static class GameBridge
{
    /// <summary>
    /// Looks the field up on the object's runtime type, so subclass fields are found; returns null
    /// when the field does not exist and throws on a null obj.
    /// </summary>
    internal static object Read(object obj, string field)
    {
        return CoreReflection.Field(obj.GetType(), field)?.GetValue(obj);
    }

    /// <summary>
    /// True both in singleplayer and for the master client in multiplayer.
    /// </summary>
    internal static bool Host => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();
    /// <summary>
    /// Upgrade names, without the "playerUpgrade" prefix, that Grant hands to the game's own
    /// command RPC instead of a REPOLib setter.
    /// </summary>
    internal static readonly string[] Native = ["Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb", "TumbleWings", "DeathHeadBattery", "MapPlayerCount", "Speed", "Strength", "Range", "Throw", "CrouchRest"];
    /// <summary>
    /// Using "is true" makes a missing saveFileReady field (null) count as not ready.
    /// </summary>
    internal static bool Ready => Host && StatsManager.instance && StatsManager.instance.statsSynced
        && RunManager.instance && !SemiFunc.MenuLevel() && Read(StatsManager.instance, "saveFileReady") is true && LevelGenerator.Instance
        && LevelGenerator.Instance.Generated && PunManager.instance;
    /// <summary>
    /// Yields an empty string when the stats manager is absent or the field is not a string.
    /// </summary>
    internal static string Save => StatsManager.instance ? Read(StatsManager.instance, "saveFileCurrent") as string ?? "" : "";
    /// <summary>
    /// Returns the stats manager's own dictionary object, so the count dictionaries taken from it
    /// are live game state.
    /// </summary>
    internal static SortedDictionary<string, Dictionary<string, int>> Dictionaries =>
        (SortedDictionary<string, Dictionary<string, int>>)Read(StatsManager.instance, "dictionaryOfDictionaries");

    internal static Dictionary<string, PlayerAvatar> Players()
    {
        // Drops destroyed avatars and blank Steam IDs; when one ID has several avatars, the first
        // in PlayerGetAll order wins.
        return SemiFunc.PlayerGetAll().Where(p => p && !string.IsNullOrWhiteSpace(SemiFunc.PlayerGetSteamID(p)))
            .GroupBy(SemiFunc.PlayerGetSteamID).ToDictionary(g => g.Key, g => g.First());
    }

    internal static int ConnectionId(PlayerAvatar player)
    {
        // 0 stands for a player without a photon view.
        return player.photonView ? player.photonView.OwnerActorNr : 0;
    }

    internal static string LocalId => PlayerAvatar.instance ? SemiFunc.PlayerGetSteamID(PlayerAvatar.instance) : "";
    /// <summary>
    /// The same checks as Ready minus host and save-file checks, applied to the local avatar.
    /// </summary>
    internal static bool LocalReady => GameManager.instance && StatsManager.instance && StatsManager.instance.statsSynced
        && RunManager.instance && !SemiFunc.MenuLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated
        && PlayerReady(PlayerAvatar.instance, out _);

    internal static bool PlayerReady(PlayerAvatar player, out string reason)
    {
        // Preset so that every early false below reports the loading reason; it is cleared only on
        // success.
        reason = L.T("Charakter wird geladen.");
        // spawned must be exactly true and spawnDoneImpulse exactly false; a missing field reads
        // as null and fails both.
        if (!player || !player.gameObject.activeInHierarchy || !player.playerHealth || !player.physGrabber || !player.playerAvatarVisuals
            || Read(player, "spawned") is not true || Read(player, "spawnDoneImpulse") is not false)
            return false;
        // The animation is awaited only in a level, shop or arena when loading UI is not skipped,
        // e.g. skipLoadingUI true gives expected false, so AnimationReady passes regardless of
        // completion.
        bool expectsLoadingAnimation = RunManager.instance && Read(RunManager.instance, "skipLoadingUI") is not true
            && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsArena());
        if (!LoadingReadiness.AnimationReady(expectsLoadingAnimation, Read(player, "levelAnimationCompleted") is true))
        {
            reason = L.T("Wartet auf abgeschlossene Ladeanimation.");
            return false;
        }
        // Network checks apply only in multiplayer: a real view ID and an active owner whose actor
        // number is in the current room.
        if (GameManager.Multiplayer())
        {
            PhotonView view = player.photonView;
            if (!view || view.ViewID == 0 || view.Owner is null || view.Owner.IsInactive
                || PhotonNetwork.CurrentRoom is null || !PhotonNetwork.CurrentRoom.Players.ContainsKey(view.OwnerActorNr))
            {
                reason = L.T("Spielerverbindung noch nicht bereit.");
                return false;
            }
            // When the late-join plugin is loaded, its per-actor state must also be finished; its
            // reason is passed out unchanged.
            if (Chainloader.PluginInfos.TryGetValue("zichen.latejoinnow", out PluginInfo lateJoin)
                && !LateJoinReadiness.Ready(lateJoin.Instance.GetType(), view.OwnerActorNr, out reason))
                return false;
        }
        reason = "";
        return true;
    }

    internal static Dictionary<string, UpgradeType> Discover()
    {
        var types = new Dictionary<string, UpgradeType>();
        foreach (KeyValuePair<string, Dictionary<string, int>> pair in Dictionaries.Where(p => p.Key.StartsWith("playerUpgrade", StringComparison.Ordinal)))
        {
            // Strips the 13-character "playerUpgrade" prefix, e.g. "playerUpgradeHealth" gives
            // "Health".
            string name = pair.Key[13..];
            types[pair.Key] = new UpgradeType { Key = pair.Key, Name = name, Counts = pair.Value, Native = Native.Contains(name),
                Problem = Native.Contains(name) ? "" : "Erkannt / getrackt; noch keine geprüfte Vergabe-Anbindung." };
        }
        Type api = AccessTools.TypeByName("REPOLib.Modules.Upgrades");
        // Second pass over REPOLib's static upgrade registry; skipped when the library is not
        // loaded.
        if (api != null && AccessTools.Field(api, "_playerUpgrades")?.GetValue(null) is IDictionary upgrades)
            foreach (DictionaryEntry item in upgrades) if (item.Value != null)
                {
                    string key = "playerUpgrade" + item.Key;
                    if (Read(item.Value, "PlayerDictionary") is Dictionary<string, int> dictionary)
                    {
                        // If REPOLib's per-player dictionary is a different object from the stats
                        // manager's one for the same key, REPOLib is repointed so both read and
                        // write the same counts.
                        if (Dictionaries.TryGetValue(key, out Dictionary<string, int> global) && !ReferenceEquals(dictionary, global))
                        {
                            AccessTools.Field(item.Value.GetType(), "PlayerDictionary").SetValue(item.Value, global);
                            dictionary = global;
                        }
                        MethodInfo set = AccessTools.Method(item.Value.GetType(), "SetLevel", [typeof(string), typeof(int)]);
                        // Keys the first pass missed are added here with the registry key as name.
                        if (!types.TryGetValue(key, out UpgradeType type)) types[key] = type = new UpgradeType { Key = key, Name = item.Key.ToString() ?? key };
                        type.RepoObject = item.Value;
                        type.SetLevel = set;
                        type.Counts = dictionary;
                        type.SourceItem = Read(item.Value, "Item") as Item;
                        // A non-native type loses its problem text only when a SetLevel(string,
                        // int) method was found.
                        if (!type.Native) type.Problem = set == null ? "REPOLib SetLevel fehlt." : "";
                    }
                }
        // If the upgrades plugin has team or host syncing switched on, every non-native type gets
        // a problem text, which makes Grant refuse it.
        if (Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out PluginInfo more) && more.Instance.Config.Any(c =>
            (c.Key.Key == "Allow Team Upgrades" || c.Key.Key == "Sync Host Upgrades") && c.Value.BoxedValue is true))
            foreach (UpgradeType type in types.Values.Where(t => !t.Native))
                type.Problem = "More Upgrades: eigene Team-/Host-Synchronisierung ausschalten, damit NM verteilen kann.";
        return types;
    }

    internal static string ItemKey(ItemUpgrade item, IEnumerable<UpgradeType> types)
    {
        ItemAttributes attributes = item.GetComponent<ItemAttributes>();
        Item source = attributes ? Read(attributes, "item") as Item : null;
        if (!source) return "";
        // Take(2) suffices to tell a unique match from an ambiguous one; zero or two matches
        // return an empty key.
        UpgradeType[] matches = types.Where(t => t.SourceItem && t.SourceItem == source).Take(2).ToArray();
        return matches.Length == 1 ? matches[0].Key : "";
    }

    internal static void Grant(UpgradeType type, string player, int amount)
    {
        if (!Host || amount <= 0 || type.Problem.Length > 0) throw new InvalidOperationException(L.T("Upgrade-Vergabe nicht verfügbar."));
        // checked makes an overflowing target throw; e.g. count 2 plus amount 3 gives target 5.
        int target = checked(type.Count(player) + amount);
        if (type.Native)
        {
            if (GameManager.Multiplayer())
            {
                PhotonView view = PunManager.instance.GetComponent<PhotonView>();
                if (!PhotonNetwork.InRoom || !view || view.ViewID == 0) throw new InvalidOperationException(L.T("Spiel-Netzwerk nicht bereit."));
                // The native command takes the increment (3 in the example) and the name without
                // prefix, sent to all clients.
                view.RPC("TesterUpgradeCommandRPC", RpcTarget.All, player, type.Key[13..], amount);
            }
            else PunManager.instance.TesterUpgradeCommandRPC(player, type.Key[13..], amount);
        }
        else if (type.SetLevel is { } method && type.RepoObject != null) method.Invoke(type.RepoObject, [player, target]);
        else throw new InvalidOperationException(L.T("Unbekannte Upgrade-Routine."));
        // Re-reads the local count afterwards; any mismatch throws and nothing retries.
        if (type.Count(player) != target) throw new InvalidOperationException(L.T("Vergabe lokal nicht bestätigt; keine automatische Wiederholung."));
    }
}

// Stand-in for the game's own classes (the game is not rebuilt), with the members the plugin calls: the stats manager
// with its run stats and one upgrade dictionary per native upgrade, saved to and loaded from
// <persistentDataPath>/saves/<save>/<save>.es3 (JSON here); upgrade items; players; and the managers the plugin checks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Photon.Pun;
using UnityEngine;

public sealed class Item : ScriptableObject { }

public sealed class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    internal static readonly string[] Native = ["Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb", "TumbleWings", "DeathHeadBattery", "MapPlayerCount", "Speed", "Strength", "Range", "Throw", "CrouchRest"];
    public bool statsSynced;
    public Dictionary<string, int> runStats = new();
    internal bool saveFileReady;
    internal string saveFileCurrent = "";
    internal SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new();
    internal static string SavePath(string save) => Path.Combine(Application.persistentDataPath, "saves", save, save + ".es3");

    private void Awake()
    {
        instance = this;
        foreach (string name in Native) dictionaryOfDictionaries["playerUpgrade" + name] = new();
    }

    /// <summary>Reads the run stats and every upgrade dictionary stored in the save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        var all = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(SavePath(fileName)));
        runStats = all["runStats"];
        foreach (KeyValuePair<string, Dictionary<string, int>> pair in all.Where(p => p.Key != "runStats"))
        {
            Dictionary<string, int> target = dictionaryOfDictionaries.GetValueOrDefault(pair.Key) ?? (dictionaryOfDictionaries[pair.Key] = new());
            target.Clear();
            foreach (KeyValuePair<string, int> level in pair.Value) target[level.Key] = level.Value;
        }
        saveFileCurrent = fileName;
        saveFileReady = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate(string fileName)
    {
        saveFileCurrent = fileName;
        RunStartStats();
        saveFileReady = true;
        SaveGame(fileName);
    }

    /// <summary>A new run: fresh run stats and no upgrades.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        runStats = new() { ["level"] = 1, ["currency"] = 0 };
        foreach (Dictionary<string, int> levels in dictionaryOfDictionaries.Values) levels.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        var all = new Dictionary<string, Dictionary<string, int>>(dictionaryOfDictionaries) { ["runStats"] = runStats };
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath(fileName)));
        File.WriteAllText(SavePath(fileName), JsonSerializer.Serialize(all));
    }

}

public sealed class GameManager : MonoBehaviour
{
    public static GameManager instance;
    private void Awake() => instance = this;
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;
    private bool skipLoadingUI;
    internal bool menu = true;
    private void Awake() => instance = this;
}

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    private void Awake() => Instance = this;
}

public sealed class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private void Awake() => instance = this;

    public void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum) => Upgrade(_steamID, upgradeName, upgradeNum);

    /// <summary>The game's path for every upgrade: raises playerUpgrade&lt;name&gt; of the player by amount.</summary>
    internal void Upgrade(string steamId, string name, int amount)
    {
        Dictionary<string, int> levels = StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + name];
        levels[steamId] = levels.GetValueOrDefault(steamId) + amount;
    }
}

public sealed class PlayerHealth : MonoBehaviour { }
public sealed class PhysGrabber : MonoBehaviour { }
public sealed class PlayerAvatarVisuals : MonoBehaviour { }

public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> All = new();
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerAvatarVisuals playerAvatarVisuals;
    internal bool spawned, spawnDoneImpulse = true, levelAnimationCompleted;
    internal string steamID = "", playerName = "";

    private void Awake() => All.Add(this);

    /// <summary>Spawns in the first frame; the spawn impulse and the level animation are done in the next.</summary>
    private void Update()
    {
        spawnDoneImpulse = !spawned;
        levelAnimationCompleted = spawned;
        spawned = true;
    }
}

public sealed class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    internal int playerTogglePhotonID;
}

public sealed class ItemAttributes : MonoBehaviour
{
    internal Item item;
}

public sealed class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade = true;
    private bool upgradeDone;
    /// <summary>What the item's prefab wires to its use: the upgrade given to the player with that Steam id.</summary>
    internal Action<string> upgradeEvent;

    /// <summary>The player who toggled the item uses it: the item's upgrade is raised and the item is done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade()
    {
        PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonID(GetComponent<ItemToggle>().playerTogglePhotonID);
        if (!avatar) return;
        upgradeEvent(SemiFunc.PlayerGetSteamID(avatar));
        upgradeDone = true;
    }
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MenuLevel() => RunManager.instance.menu;
    public static bool RunIsLevel() => !MenuLevel();
    public static bool RunIsShop() => false;
    public static bool RunIsArena() => false;
    public static List<PlayerAvatar> PlayerGetAll() => PlayerAvatar.All.Where(p => p).ToList();
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) => PlayerGetAll().FirstOrDefault(p => p.photonView.ViewID == id);
    public static PlayerAvatar PlayerAvatarGetFromSteamID(string id) => PlayerGetAll().FirstOrDefault(p => p.steamID == id);
}

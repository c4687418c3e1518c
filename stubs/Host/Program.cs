// The host program, a stand-in for the game and the mod loader: it creates the game's objects, starts the plugin the
// way the mod loader does (the class with [BepInPlugin] becomes a component: Awake at once, Update every frame,
// OnDestroy at exit), and runs one command a line from standard input. A frame lasts 0.1 s. Commands: see README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Nightmare.REPO.Core;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class Program
{
    private static readonly List<GameObject> objects = new();
    private static int views, frames;

    private static void Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        Application.persistentDataPath = root;
        GameObject game = Create();
        foreach (Type type in new[] { typeof(GameManager), typeof(StatsManager), typeof(RunManager), typeof(LevelGenerator), typeof(PunManager), typeof(PhotonView) })
            game.AddComponent(type);
        game.GetComponent<PhotonView>().ViewID = ++views;
        // Only this one assembly is searched, and it must hold exactly one [BepInPlugin] class or
        // Single throws; the BepInEx chainloader loads every plugin it finds in its plugins
        // folder.
        Type pluginType = Assembly.Load("Nightmare.REPO.UpgradeShare").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var plugin = (BaseUnityPlugin)Create().AddComponent(pluginType);
        Chainloader.PluginInfos[pluginType.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
        for (string line; (line = Console.ReadLine()) != null;)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            Console.WriteLine("> " + line.Trim());
            try { Run(words); }
            catch (Exception exception) when (exception is ArgumentException or FormatException or IndexOutOfRangeException or KeyNotFoundException or IOException)
            { Console.WriteLine("! " + exception.Message); }
        }
        Object.Destroy(plugin);
    }

    private static void Run(string[] a)
    {
        StatsManager stats = StatsManager.instance;
        switch (a[0])
        {
            case "lang": CoreApi.Language = a[1]; break;
            case "menu":
                RunManager.instance.menu = true;
                LevelGenerator.Instance.Generated = stats.saveFileReady = stats.statsSynced = false;
                break;
            case "load":
                if (File.Exists(StatsManager.SavePath(a[1]))) stats.LoadGame(a[1]);
                else stats.SaveFileCreate(a[1]);
                RunManager.instance.menu = false;
                LevelGenerator.Instance.Generated = stats.statsSynced = true;
                break;
            case "save": stats.SaveGame(stats.saveFileCurrent); break;
            case "room":
                PhotonNetwork.JoinRoom(Path.GetFullPath(a[1]), int.Parse(a[2]));
                Console.WriteLine("Lobby: " + CoreServices.LobbyName(Path.GetFileName(PhotonNetwork.CurrentRoom.Folder)));
                break;
            case "join": Join(a[1], a[2], a.Length > 3 ? int.Parse(a[3]) : 0); break;
            case "leave":
                PlayerAvatar leaving = SemiFunc.PlayerAvatarGetFromSteamID(a[1]) ?? throw new ArgumentException("no player " + a[1]);
                if (leaving != PlayerAvatar.instance) PhotonNetwork.CurrentRoom?.Players.Remove(leaving.photonView.OwnerActorNr);
                Object.Destroy(leaving.gameObject);
                break;
            case "level": stats.dictionaryOfDictionaries["playerUpgrade" + a[2]][a[1]] = int.Parse(a[3]); break;
            case "use": Use(a[1], a[2]); break;
            case "mod": Upgrades.RegisterUpgrade(a[1], new Item()); break;
            case "plugin": Chainloader.PluginInfos[a[1]] = new PluginInfo { Instance = Create().AddComponent<OtherPlugin>() }; break;
            case "wait": for (int i = (int)Math.Round(double.Parse(a[1]) * 10); i > 0; i--) Frame(); break;
            case "stats":
                Console.WriteLine(a[1] + ": " + string.Join(" ", stats.dictionaryOfDictionaries.Where(p => p.Value.GetValueOrDefault(a[1]) != 0)
                    .Select(p => p.Key["playerUpgrade".Length..] + "=" + p.Value[a[1]])));
                break;
            case "panel": Draw(Console.Out); break;
            case "click":
                GUILayout.Clicks.Add(string.Join(' ', a[1..]));
                Draw(TextWriter.Null);
                break;
            case "type": GUILayout.Typed.Add(new(string.Join(' ', a[1..^1]), a[^1] == "\"\"" ? "" : a[^1])); break;
            default: throw new ArgumentException("unknown command " + a[0]);
        }
    }

    private static GameObject Create()
    {
        var created = new GameObject();
        objects.Add(created);
        return created;
    }

    /// <summary>Network events are delivered first, then every live component's Update runs.</summary>
    private static void Frame()
    {
        // The clock moves a fixed 0.1 s per frame, so wait 2 runs 20 frames and advances
        // unscaledTime by 2.0; Unity's unscaled time follows the real clock.
        Time.unscaledTime = ++frames / 10f;
        PhotonNetwork.NetworkingClient.Service();
        foreach (GameObject owner in objects.Where(o => o).ToArray())
            foreach (MonoBehaviour behaviour in owner.GetComponents<MonoBehaviour>())
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
    }

    /// <summary>A player's avatar spawns in the next frames; in a room it belongs to the given actor.</summary>
    private static void Join(string steamId, string name, int actor)
    {
        GameObject owner = Create();
        var view = owner.AddComponent<PhotonView>();
        view.ViewID = ++views;
        if (PhotonNetwork.InRoom)
            view.Owner = PhotonNetwork.CurrentRoom.Players.GetValueOrDefault(actor) ?? (PhotonNetwork.CurrentRoom.Players[actor] = new Player(actor));
        var avatar = owner.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerHealth = owner.AddComponent<PlayerHealth>();
        avatar.physGrabber = owner.AddComponent<PhysGrabber>();
        avatar.playerAvatarVisuals = owner.AddComponent<PlayerAvatarVisuals>();
        avatar.steamID = steamId;
        avatar.playerName = name;
        if (PhotonNetwork.InRoom ? actor == PhotonNetwork.LocalPlayer.ActorNumber : !PlayerAvatar.instance) PlayerAvatar.instance = avatar;
    }

    /// <summary>The player toggles an upgrade item of that type and uses it: a native one, or a mod upgrade item.</summary>
    private static void Use(string steamId, string upgrade)
    {
        PlayerAvatar user = SemiFunc.PlayerAvatarGetFromSteamID(steamId) ?? throw new ArgumentException("no player " + steamId);
        var owner = new GameObject();
        var toggle = owner.AddComponent<ItemToggle>();
        toggle.toggleState = true;
        toggle.playerTogglePhotonID = user.photonView.ViewID;
        var attributes = owner.AddComponent<ItemAttributes>();
        var item = owner.AddComponent<ItemUpgrade>();
        if (StatsManager.Native.Contains(upgrade)) item.upgradeEvent = id => PunManager.instance.Upgrade(id, upgrade, 1);
        else
        {
            var repo = owner.AddComponent<REPOLibItemUpgrade>();
            repo.UpgradeId = upgrade;
            attributes.item = Upgrades.Find(upgrade)?.Item;
            item.upgradeEvent = repo.Upgrade;
        }
        item.PlayerUpgrade();
        Object.Destroy(owner);
    }

    /// <summary>Draws every page of the core mod's menu once; clicks and typed text that found no control are reported.</summary>
    private static void Draw(TextWriter output)
    {
        GUILayout.Output = output;
        try
        {
            foreach (AddonHandle page in CoreApi.Pages.ToArray())
            {
                output.WriteLine("== " + page.Definition.NameProvider() + " ==");
                page.Definition.Draw(new AddonUi());
            }
        }
        finally { GUILayout.Output = TextWriter.Null; }
        foreach (string click in GUILayout.Clicks) Console.WriteLine("! no button: " + click);
        foreach (KeyValuePair<string, string> typed in GUILayout.Typed) Console.WriteLine("! no field: " + typed.Key);
        GUILayout.Clicks.Clear();
        GUILayout.Typed.Clear();
    }

    private sealed class OtherPlugin : BaseUnityPlugin { }
}

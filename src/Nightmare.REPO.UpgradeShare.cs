/*
 * Shares upgrades across a REPO lobby from the host: when a player consumes an upgrade item, other
 * present players may each receive one level of it by chance, and late joiners get a catch-up
 * grant. Harmony hooks on the item upgrade and, when REPOLib loads, on its upgrade calls record
 * levels before and after into Consumption records and observations. Every half second, Update
 * rebuilds the ShareLedger when the save or run changes, settles those records, grants through
 * Send and refreshes per-player history for toasts. Levels are compared only as normalized values
 * from Normal, and any exception halts distribution until the fault is cleared.
 */
using System;using System.Linq;
using System.Collections.Generic;using System.IO;
using Nightmare.REPO.Core;
using Nightmare.REPO.Localization;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;namespace Nightmare.REPO.UpgradeShare;

/// <summary>
/// REPOLib and the host tools addon are soft dependencies: the REPOLib hooks are attached only once
/// its types resolve, and offsets arrive through CoreServices.
/// </summary>
[BepInPlugin("nightmare.repo.upgradeshare","NM_Upgrade_Share_REPO","0.6.0")][BepInProcess("REPO.exe")][BepInDependency("nightmare.repo.core","2.10.1")][BepInDependency("REPOLib",BepInDependency.DependencyFlags.SoftDependency)][BepInDependency("nightmare.repo.hosttools",BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin:BaseUnityPlugin{
	internal const string Id="nightmare.repo.upgradeshare";
	/// <summary>
	/// Set in Awake and cleared in OnDestroy; every static Harmony hook returns early while it is
	/// null.
	/// </summary>
	internal static Plugin Instance;
	readonly Harmony harmony=new(Id);
	internal AddonHandle Page;
	internal ConfigEntry<bool> Active;
	/// <summary>
	/// Replaced wholesale by GameBridge.Discover every three seconds in a loaded game, and filled
	/// with placeholder entries by AddConfigType before that.
	/// </summary>
	internal Dictionary<string,UpgradeType> Types=new();
	/// <summary>
	/// Only ever added to, so rule settings for types missing from the current round stay bound.
	/// </summary>
	internal readonly Dictionary<string,RuleConfig> Rules=new();
	internal ConfigEntry<float> JoinDelay;
	internal readonly Dictionary<string,string> JoinStatus=new();
	internal LocalText Status=L.Capture(()=>L.T("Warte auf einen Spielstand."));
	internal string SaveId="";
	internal string Fault="";
	internal readonly Queue<LocalText> History=new();
	/// <summary>
	/// Rebuilt by Update for each save, load generation and run stats object; null until the first
	/// loaded game.
	/// </summary>
	internal ShareLedger Ledger;
	readonly OffsetFallback fallback=new();
	readonly List<Consumption>pending=new();
	/// <summary>
	/// Observations hold level increases seen in REPOLib upgrade calls for up to 8 seconds.
	/// consumed holds instance IDs of items already queued, so repeated PlayerUpgrade calls on one
	/// object are shared only once.
	/// </summary>
	readonly List<Observation>observations=new();class Observation{internal string Player="";internal string Key="";internal int Before;internal int After;internal float Time;}readonly HashSet<int>consumed=new();
	readonly JoinReadiness joinReadiness=new();
	readonly HashSet<string>present=new();
	/// <summary>
	/// granting is true only while Send runs, so the hooks ignore the plugin's own grants.
	/// </summary>
	float nextTick;float discoverAt;bool initialized;bool granting;bool repoPatched;Panel panel;
	/// <summary>
	/// The StatsManager postfixes bump loadGeneration. Update compares it with loadedGeneration,
	/// and compares the runStats reference, to notice a reload that keeps the same save id.
	/// </summary>
	int loadGeneration;int loadedGeneration=-1;Dictionary<string,int> runStats;
	float nextConfigDiscovery;
	string[] storedUpgradeKeys=Array.Empty<string>();
	/// <summary>
	/// Stored keys are read before PrepareConfiguration so their rule sections bind on the first
	/// pass. Page is registered before StartHistory hands history to the core.
	/// </summary>
	void Awake()
	{
		Instance=this;
		// On failure this is only logged, and storedUpgradeKeys stays empty.
		try{storedUpgradeKeys=StoredUpgradeKeys.Read(Config.ConfigFilePath);}
		catch(Exception ex){Logger.LogWarning(L.T("Vorhandene Upgrade-Typen konnten nicht vorab gelesen werden: ")+ex.Message);}
		Active=Config.Bind("Allgemein","Aktiv",true,L.Help("Upgrade-Verteilung als Host. Selbst benutzte Upgrades bleiben unverändert."));
		JoinDelay=Config.Bind("LateJoin","WartezeitNachCharakterBereit",3f,new ConfigDescription(L.Help("Zusätzliche Sekunden nach vollständig bereitem Charakter und abgeschlossener Late-Join-Synchronisierung (1–30)."),new AcceptableValueRange<float>(1,30)));
		PrepareConfiguration();
		panel=new(this);
		Page=CoreApi.Register(L.Describe(new AddonDefinition(Id,"Upgrade Share","0.6.0","Individuelle Chancen, Late-Join-Ausgleich und getrennte persönliche Offsets.",panel.Draw),"Upgrade Share","Individuelle Chancen, Late-Join-Ausgleich und getrennte persönliche Offsets."));
		CoreServices.RegisterLobbyPrefix(Page,"[Upgrade Share]");
		StartHistory();
		// Both hooks run at Priority.Last, so the captured levels come after other mods' prefixes
		// and postfixes on the same method.
		harmony.Patch(AccessTools.Method(typeof(ItemUpgrade),nameof(ItemUpgrade.PlayerUpgrade)),new HarmonyMethod(typeof(Plugin),nameof(BeforeItem)){priority=Priority.Last},new HarmonyMethod(typeof(Plugin),nameof(AfterItem)){priority=Priority.Last});
		// Loading, creating a save or starting a run only bumps loadGeneration; the ledger is
		// rebuilt on the next Update tick.
		foreach(var method in new[]{nameof(StatsManager.LoadGame),nameof(StatsManager.SaveFileCreate),nameof(StatsManager.RunStartStats)})harmony.Patch(AccessTools.Method(typeof(StatsManager),method),postfix:new HarmonyMethod(typeof(Plugin),nameof(ResetLoaded)));
		harmony.Patch(AccessTools.Method(typeof(StatsManager),nameof(StatsManager.SaveGame)),prefix:new HarmonyMethod(typeof(Plugin),nameof(BeforeSave)));
	}
	/// <summary>
	/// Calls Normal for every counted player so the ledger holds current offsets when the game
	/// saves. Skipped when not host or when the ledger belongs to another save. An exception stops
	/// distribution but does not block the save.
	/// </summary>
	static void BeforeSave()
	{
		var p=Instance;if(p==null||!GameBridge.Host||p.Ledger==null||p.SaveId!=GameBridge.Save)return;
		try{foreach(var t in p.Types.Values)foreach(var id in t.Counts.Keys.ToArray())p.Normal(t,id,out _,out _);}
		catch(Exception ex){p.Stop(ex);}
	}
	static void ResetLoaded(){if(Instance!=null)Instance.loadGeneration++;}
	/// <summary>
	/// Called on each ready tick. repoPatched is set only after ApplyUpgrade resolves, so the
	/// lookup repeats until REPOLib's type and method exist. SetLevel gets the same hook pair when
	/// present.
	/// </summary>
	void InstallRepo()
	{
		if(repoPatched)return;
		var type=AccessTools.TypeByName("REPOLib.Modules.PlayerUpgrade");if(type==null)return;
		var method=AccessTools.Method(type,"ApplyUpgrade",[typeof(string),typeof(int)]);if(method==null)return;
		harmony.Patch(method,new HarmonyMethod(typeof(Plugin),nameof(BeforeRepo)),new HarmonyMethod(typeof(Plugin),nameof(AfterRepo)));
		var set=AccessTools.Method(type,"SetLevel",[typeof(string),typeof(int)]);if(set!=null)harmony.Patch(set,new HarmonyMethod(typeof(Plugin),nameof(BeforeRepo)),new HarmonyMethod(typeof(Plugin),nameof(AfterRepo)));
		repoPatched=true;
	}
	/// <summary>
	/// A __state of -1 tells AfterRepo to skip. Otherwise __state holds the player's level before
	/// the call, with 0 when the dictionary has no entry.
	/// </summary>
	static void BeforeRepo(object __instance,string __0,out int __state)
	{
		__state=-1;if(Instance==null||Instance.granting||!GameBridge.Host)return;
		if(GameBridge.Read(__instance,"PlayerDictionary") is Dictionary<string,int> d)__state=d.TryGetValue(__0,out var old)?old:0;
	}
	/// <summary>
	/// Only an increase is recorded; for example, level 2 becoming 3 gives an observation with
	/// Before 2 and After 3.
	/// </summary>
	static void AfterRepo(object __instance,string __0,int __state)
	{
		var p=Instance;if(p==null||__state<0||p.granting||!GameBridge.Host)return;
		try{
			if(GameBridge.Read(__instance,"PlayerDictionary") is Dictionary<string,int> d&&d.TryGetValue(__0,out var after)&&after>__state)
				p.observations.Add(new(){Player=__0,Key="playerUpgrade"+GameBridge.Read(__instance,"UpgradeId"),Before=__state,After=after,Time=Time.unscaledTime});
		}catch(Exception ex){p.Stop(ex);}
	}
	/// <summary>
	/// Captures the consumer's normalized level of every type before the item applies, and starts
	/// that player's origin in the ledger. The key the item raises comes from REPOLib's component
	/// when there is one, else from GameBridge.ItemKey. Types flagged personal by the offset source
	/// are collected so ProcessPending skips them.
	/// </summary>
	static void BeforeItem(ItemUpgrade __instance,out Consumption __state)
	{
		__state=null;var p=Instance;if(p==null||!p.initialized||p.granting||!GameBridge.Ready||p.Fault.Length>0||GameBridge.Read(__instance,"upgradeDone") is true||!__instance.isPlayerUpgrade)return;
		// The item's toggle must be on, and an object already in consumed is ignored.
		try{var t=__instance.GetComponent<ItemToggle>();if(!t||!t.toggleState||p.consumed.Contains(__instance.GetInstanceID()))return;
			// Without a photon ID the lookup uses -1, finds no avatar, and __state stays null.
			var avatar=SemiFunc.PlayerAvatarGetFromPhotonID((int)(GameBridge.Read(t,"playerTogglePhotonID")??-1));if(!avatar)return;
			var player=SemiFunc.PlayerGetSteamID(avatar);var state=new Consumption(){Player=player,ObjectId=__instance.GetInstanceID(),Time=Time.unscaledTime};
			var repo=AccessTools.TypeByName("REPOLib.Modules.REPOLibItemUpgrade");if(repo!=null){var c=__instance.GetComponent(repo);if(c!=null)state.RepoKey="playerUpgrade"+AccessTools.Property(repo,"UpgradeId").GetValue(c);}
			if(state.RepoKey.Length==0)state.RepoKey=GameBridge.ItemKey(__instance,p.Types.Values);
			foreach(var type in p.Types.Values){if(p.Normal(type,player,out var value,out var personal)){state.Before[type.Key]=value;p.Ledger.BeginOrigin(type.Key,player,value);}if(personal)state.Personal.Add(type.Key);}
			__state=state;
		}catch(Exception ex){p.Stop(ex);}
	}
	/// <summary>
	/// Runs only if the item reports upgradeDone. For each key other than RepoKey, the key is kept
	/// only when its normalized level rose and the change is not personal; for example, a level
	/// going from 4 to 5 stores Amounts 1. RepoKey stays unconfirmed in Before for ProcessPending
	/// to match against a REPOLib observation.
	/// </summary>
	static void AfterItem(ItemUpgrade __instance,Consumption __state)
	{
		var p=Instance;if(p==null||__state==null||!(GameBridge.Read(__instance,"upgradeDone") is true))return;
		try{
			foreach(var key in __state.Before.Keys.ToArray())
			{
				if(key==__state.RepoKey)continue;
				if(p.Types.TryGetValue(key,out var type)&&p.Normal(type,__state.Player,out var after,out var personal)&&after>__state.Before[key]&&!personal)
				{__state.Confirmed.Add(key);__state.Amounts[key]=after-__state.Before[key];}
				else __state.Before.Remove(key);
			}
			// consumed is cleared only on a reload, so each item object enters pending once per
			// ledger.
			if(p.consumed.Add(__state.ObjectId))p.pending.Add(__state);
		}catch(Exception ex){p.Stop(ex);}
	}
	/// <summary>
	/// Returns false with normal 0 while there is no ledger or the offset source is not ready, and
	/// callers treat that as wait. A known offset overwrites the ledger's offset and sets personal.
	/// Otherwise the fallback offset is used only while the ledger's offsetKnown entry is 0.
	/// Ledger.Normal then derives the value from the raw owned count.
	/// </summary>
	internal bool Normal(UpgradeType type,string id,out int normal,out bool personal)
	{
		normal=0;personal=false;if(Ledger==null)return false;
		int owned=type.Count(id),offset=0;
		var result=CoreServices.GetOffset(new(SaveId,id,type.Key,owned));
		if(!result.Ready)return false;
		if(result.Known)
		{Ledger.Offset(type.Key,id,result.Offset);personal=result.PersonalChange;}
		else if(Ledger.Get(type.Key,id,"offsetKnown")==0&&fallback.Try(id,type.Key,owned,out offset))Ledger.Offset(type.Key,id,offset);
		normal=Ledger.Normal(type.Key,id,owned);return true;
	}

	/// <summary>
	/// True only when the ledger in use matches the current save, load generation and run stats
	/// object, and no fault is set.
	/// </summary>
	internal bool CanCorrectCatchUp=>GameBridge.Ready&&GameBridge.Host&&initialized&&Ledger!=null&&Fault.Length==0&&SaveId==GameBridge.Save&&loadedGeneration==loadGeneration&&ReferenceEquals(runStats,StatsManager.instance.runStats);

	/// <summary>
	/// Throws unless a correction is possible and the caller's ledger is still the current one, so
	/// a holder of an older ledger cannot write into a new save. A null total is noted as automatic
	/// counting. Only settled players have the correction acknowledged.
	/// </summary>
	internal void CorrectCatchUp(string key,ShareLedger expectedLedger,int? total)
	{
		if(!CanCorrectCatchUp||!ReferenceEquals(Ledger,expectedLedger)||!Types.ContainsKey(key))throw new InvalidOperationException(L.T("Nachholstand kann nur als Host im fertig geladenen aktuellen Spielstand gesetzt werden."));
		expectedLedger.SetCatchUpTotal(key,total);
		foreach(var player in GameBridge.Players().Keys)if(!joinReadiness.Pending(player)&&joinReadiness.Settled(player,Time.unscaledTime))expectedLedger.AckCorrection(key,player);
		historyCache.Clear();
		Note(L.Capture(()=>Types[key].Name+L.T(": Late-Join-Nachholstand ")+expectedLedger.CatchUpTotal(key)+(total.HasValue?L.T(" (manuell korrigiert)."):L.T(" (automatische Zählung)."))));
	}

	/// <summary>
	/// Backs up the config file first, overwriting any earlier .before-nm-defaults.bak copy.
	/// Autosave is suspended so Config.Save writes once, and the previous setting is restored even
	/// on failure. Outside a loaded game, the default keys also get placeholder Types entries.
	/// </summary>
	internal void ApplyNmDefaults()
	{
		// Allowed in the main menu or as host; a client in a room is rejected.
		if(PhotonNetwork.InRoom&&!GameBridge.Host)throw new InvalidOperationException(L.T("Vorgaben können nur im Hauptmenü oder als Host übernommen werden."));
		var save=Config.SaveOnConfigSet;Config.SaveOnConfigSet=false;
		try
		{
			if(File.Exists(Config.ConfigFilePath))File.Copy(Config.ConfigFilePath,Config.ConfigFilePath+".before-nm-defaults.bak",true);
			foreach(var key in DefaultRules.Keys)
			{
				if(!Rules.ContainsKey(key))Rules[key]=new(Config,key);
				if(!GameBridge.Ready)AddConfigType(key);
				Rules[key].Write(DefaultRules.For(key));
			}
			Config.Save();historyCache.Clear();
		}finally{Config.SaveOnConfigSet=save;}
	}

	/// <summary>
	/// Binds rule sections for native upgrades, keys read at startup, sections already in Config
	/// and, when StatsManager exists, its playerUpgrade stat groups. Runs at most once per three
	/// seconds. The config is saved once at the end, and only if autosave was on and new rules were
	/// added.
	/// </summary>
	internal void PrepareConfiguration()
	{
		if(Time.unscaledTime<nextConfigDiscovery)return;
		nextConfigDiscovery=Time.unscaledTime+3;
		var save=Config.SaveOnConfigSet;var before=Rules.Count;Config.SaveOnConfigSet=false;
		try
		{
			foreach(var native in GameBridge.Native)AddConfigType("playerUpgrade"+native);
			foreach(var key in storedUpgradeKeys)AddConfigType(key);
			// Section[8..] drops the 8-character "Upgrade " prefix, so section "Upgrade
			// playerUpgradeSpeed" yields the key playerUpgradeSpeed.
			foreach(var definition in Config.ToArray())if(definition.Key.Section.StartsWith("Upgrade playerUpgrade",StringComparison.Ordinal))AddConfigType(definition.Key.Section[8..]);
			if(StatsManager.instance)
			{
				var all=GameBridge.Read(StatsManager.instance,"dictionaryOfDictionaries") as SortedDictionary<string,Dictionary<string,int>>;
				if(all!=null)foreach(var group in all)if(group.Key.StartsWith("playerUpgrade",StringComparison.Ordinal))AddConfigType(group.Key);
			}
		}
		finally
		{
			Config.SaveOnConfigSet=save;
			if(save&&Rules.Count!=before)Config.Save();
		}
	}
	/// <summary>
	/// key[13..] drops the 13-character playerUpgrade prefix to get the display name and check for
	/// a native type. The Problem text makes late-join catch-up skip the type, and Send is not
	/// called for it, until Discover replaces Types.
	/// </summary>
	void AddConfigType(string key)
	{
		if(!Rules.ContainsKey(key))Rules[key]=new(Config,key);
		if(!Types.ContainsKey(key))Types[key]=new()
		{
			Key=key,Name=key[13..],Counts=new(),Native=GameBridge.Native.Contains(key[13..]),Problem="Vorab-Konfiguration; Vergabe-Anbindung wird in der Runde geprüft."
		};
	}

	/// <summary>
	/// Runs every half second, and each tick clears historyCache. Without a ready game, all round
	/// state is dropped while config discovery continues. A new save id, load generation or run
	/// stats object starts a fresh ledger, fallback offsets and history session. TickHistory runs
	/// in finally, so it runs even after early returns and errors.
	/// </summary>
	void Update()
	{
		if(Time.unscaledTime<nextTick)return;nextTick=Time.unscaledTime+.5f;historyCache.Clear();
		try
		{
			if(!GameBridge.Ready)
			{
				PrepareConfiguration();initialized=false;present.Clear();joinReadiness.Clear();JoinStatus.Clear();pending.Clear();observations.Clear();
				Status=L.Capture(()=>GameBridge.Host?L.T("Wartet auf fertig geladenen Spielstand."):L.T("Nur der Host verteilt Upgrades."));return;
			}
			InstallRepo();
			if(SaveId!=GameBridge.Save||loadedGeneration!=loadGeneration||!ReferenceEquals(runStats,StatsManager.instance.runStats))
			{
				SaveId=GameBridge.Save;loadedGeneration=loadGeneration;runStats=StatsManager.instance.runStats;Ledger=new(runStats,SaveId);
				fallback.Load(SaveId);pending.Clear();observations.Clear();consumed.Clear();present.Clear();joinReadiness.Clear();JoinStatus.Clear();initialized=false;Fault="";discoverAt=0;historySession=Guid.NewGuid().ToString("N");
			}
			if(Time.unscaledTime>=discoverAt)
			{
				// Types is replaced, not merged; rules are only added, so existing settings
				// survive.
				Types=GameBridge.Discover();discoverAt=Time.unscaledTime+3;
				foreach(var type in Types.Values)if(!Rules.ContainsKey(type.Key))Rules[type.Key]=new(Config,type.Key);
			}
			if(Fault.Length>0||Ledger==null)return;
			var players=GameBridge.Players();
			if(players.Count==0){Status=L.Capture(()=>L.T("Wartet auf Spieler-Identitäten."));return;}
			// Calling Normal for every player and type keeps ledger offsets current before any
			// comparison.
			foreach(var type in Types.Values)foreach(var id in players.Keys)Normal(type,id,out _,out _);
			if(!initialized)
			{
				foreach(var id in players.Keys)present.Add(id);
				// On a ledger's first start, every present player acknowledges all events recorded
				// so far; the started flag prevents this from repeating.
				if(Ledger.Get("","","started")==0)
				{
					foreach(var type in Types.Values)foreach(var id in players.Keys)Ledger.Ack(type.Key,id,Ledger.Events(type.Key));
					Ledger.Put("","","started",1);
				}
				initialized=true;
			}
			foreach(var gone in present.Where(id=>!players.ContainsKey(id)).ToArray())present.Remove(gone);
			joinReadiness.Keep(players.Keys);JoinStatus.Clear();
			foreach(var pair in players)
			{
				present.Add(pair.Key);
				bool physicallyReady=GameBridge.PlayerReady(pair.Value,out var waitReason);
				joinReadiness.Observe(pair.Key,pair.Value,GameBridge.ConnectionId(pair.Value),physicallyReady,Time.unscaledTime,JoinDelay.Value);
				if(joinReadiness.Pending(pair.Key))
				{
					float left=joinReadiness.Remaining(pair.Key,Time.unscaledTime);
					// A negative remaining time shows why the character is not ready, and a
					// positive one shows the JoinDelay countdown. Exactly 0 means the delay has
					// passed and the join waits for offsets or catch-up.
					JoinStatus[pair.Key]=left<0?waitReason:left>0?L.T("Charakter bereit · noch ")+left.ToString("0.0")+L.T(" s Wartezeit"):L.T("Wartet auf Offset-Anbindung / Ausgleich.");
				}
			}
			// Sharing pauses while SharedUpgradesPlus is loaded, even with Active on, but
			// consumptions are still recorded.
			bool sharedUpgradesPlus=BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Vippy.SharedUpgradesPlus");
			bool canShare=Active.Value&&!sharedUpgradesPlus;
			Status=sharedUpgradesPlus?L.Capture(()=>L.T("SharedUpgradesPlus ist noch geladen. NM-Verteilung pausiert; alten Sharing-Mod entfernen."))
				:L.Capture(()=>Active.Value?L.T("Host aktiv · ")+Types.Count+L.T(" Upgrade-Typen erkannt. ")+(CoreServices.HasOffsetProvider?L.T("Host-Tools verbunden."):L.T("Ohne Host-Tools; gespeicherte bekannte Offsets bleiben geschützt."))
				:L.T("Verteilung aus; Käufe werden weiter gezählt."));
			// Origins start only for players past the join wait, using their current normalized
			// level.
			foreach(var type in Types.Values)foreach(var id in players.Keys)if(joinReadiness.Settled(id,Time.unscaledTime)&&Normal(type,id,out var currentBase,out _))Ledger.BeginOrigin(type.Key,id,currentBase);
			ProcessPending(players,canShare);
			var newcomers=players.Keys.Where(id=>joinReadiness.CanCatchUp(id,Time.unscaledTime)).ToArray();
			if(newcomers.Length>0)
			{
				// Per type, this holds the levels of every settled player whose offset is ready;
				// the newcomer is filtered out below.
				var history=Types.Values.ToDictionary(t=>t.Key,t=>players.Keys.Where(id=>joinReadiness.Settled(id,Time.unscaledTime)&&Normal(t,id,out _,out _)).ToDictionary(id=>id,id=>{Normal(t,id,out var n,out _);return n;}));
				var established=Types.Values.ToDictionary(t=>t.Key,t=>new HashSet<string>(players.Keys.Where(id=>Ledger.Seen(t.Key,id))));
				foreach(var id in newcomers)
				{
					bool complete=true;
					foreach(var type in Types.Values)
					{
						if(type.Problem.Length>0)continue;
						// A type whose offset is not ready leaves the join incomplete, so the
						// newcomer is retried next tick.
						if(!Normal(type,id,out var baseNormal,out _)){complete=false;continue;}
						var rules=Rules[type.Key].Read();if(!canShare)rules.Enabled=false;
						// Automatische Wiedervergabe wird nur für Spieler geführt, deren
						// Bestand in einer bestätigten Momentaufnahme enthalten ist.
						var top=history[type.Key].Where(p=>p.Key!=id&&established[type.Key].Contains(p.Key)).Select(p=>p.Value).ToArray();
						// Disabled sharing still reaches CatchUp, as rules with Enabled set to
						// false.
						int catchUp=Ledger.CatchUp(type.Key,id,baseNormal,rules,top);
						if(catchUp>0)Send(type,id,catchUp,"Late Join");
					}
					if(complete)
					{
						// Erst nach erfolgreicher Übergabe und vergebener Wartezeit gilt
						// der Spieler als vollständig beruhigt.
						joinReadiness.Complete(id);
						JoinStatus.Remove(id);
					}
				}
			}
			// Observations older than 8 seconds can no longer match, because matching uses a
			// 4-second window and pending entries leave after 5 seconds.
			observations.RemoveAll(o=>Time.unscaledTime-o.Time>8);
		}
		catch(Exception ex){Stop(ex);}
		finally{TickHistory();}
	}
	/// <summary>
	/// For the REPOLib key, a type needs an observed increase by the same player within 4 seconds
	/// of the consumption. After 4 seconds without one, the type is noted as not shared. A
	/// confirmed type gets a new event sequence, and every other player who is ready and not
	/// joining rolls for one level against the chance at their current level.
	/// </summary>
	void ProcessPending(Dictionary<string,PlayerAvatar>players,bool canShare)
	{
		if(Ledger==null)return;
		foreach(var e in pending.ToArray())
		{
			bool waiting=false;
			foreach(var type in Types.Values)
			{
				if(!e.Before.TryGetValue(type.Key,out var old)||e.Personal.Contains(type.Key))continue;
				if(!Normal(type,e.Player,out var current,out bool personal)){waiting=true;continue;}
				if(personal)continue;
				bool confirmed=e.Confirmed.Contains(type.Key);
				if(type.Key==e.RepoKey)
				{
					var o=observations.FirstOrDefault(o=>o.Key==type.Key&&o.Player==e.Player&&Math.Abs(o.Time-e.Time)<=4&&o.After>o.Before);
					confirmed=o!=null;if(o!=null){observations.Remove(o);e.Amounts[type.Key]=o.After-o.Before;}
					if(!confirmed&&Time.unscaledTime-e.Time<4){waiting=true;continue;}
					if(!confirmed)Note(L.Capture(()=>type.Name+L.T(": Gegenstand verbraucht, aber keine passende Mod-Vergabe bestätigt; nicht geteilt.")));
				}
				if(!confirmed)continue;
				// Removing the key before sharing means a later retry for another waiting type
				// cannot share this one twice. The origin uses the level from before the
				// consumption.
				e.Before.Remove(type.Key);Ledger.BeginOrigin(type.Key,e.Player,old);Ledger.Record(type.Key,e.Player,"collected",e.Amounts[type.Key]);
				int sequence=Ledger.Next(type.Key);var rules=Rules[type.Key].Read();Ledger.Ack(type.Key,e.Player,sequence);
				foreach(var id in players.Keys.Where(id=>id!=e.Player))
				{
					if(!Normal(type,id,out var other,out _)||joinReadiness.Pending(id))continue;
					// The event is acknowledged even when sharing is off, rules disable it, or the
					// roll fails; players still in the join wait are not acknowledged.
					Ledger.Ack(type.Key,id,sequence);
					if(!canShare||type.Problem.Length>0||!rules.Enabled)continue;
					// Chance takes the receiver's own normalized level; for example, a roll of 0.3
					// against a chance of 0.5 grants one level.
					if(Ledger.Roll(type.Key,id,sequence)<rules.Chance(other))Send(type,id,1,"Geteilt");
				}
				Note(L.Capture(()=> type.Name+L.T(": benutzt von ")+Name(e.Player)+L.T("; Ereignis ")+sequence+"."));
			}
			// A consumption still waiting on offsets is given up after 5 seconds.
			if(!waiting||Time.unscaledTime-e.Time>5)pending.Remove(e);
		}
	}
	/// <summary>
	/// The finally clears granting even if the grant throws. The reason "Late Join" is recorded as
	/// late, and any other reason as shared.
	/// </summary>
	void Send(UpgradeType type,string id,int amount,string reason)
	{
		granting=true;
		try{
			if(Ledger==null||!Normal(type,id,out var current,out _))throw new InvalidOperationException(L.T("Statistikbasis noch nicht bereit."));
			Ledger.BeginOrigin(type.Key,id,current);
			GameBridge.Grant(type,id,amount);Ledger.Record(type.Key,id,reason=="Late Join"?"late":"shared",amount);Note(L.Capture(()=>L.T(reason)+": "+Name(id)+" · "+type.Name+" +"+amount));
		}finally{granting=false;}
	}
	static string Name(string id)
	{
		// Falls back to the raw id when no avatar matches.
		var a=SemiFunc.PlayerAvatarGetFromSteamID(id);return a?SemiFunc.PlayerGetName(a):id;
	}
	void Note(LocalText text){History.Enqueue(text);while(History.Count>30)History.Dequeue();Logger.LogInfo(text);}
	/// <summary>
	/// Only the first error of a fault is logged, and later ones just replace the message. Update
	/// stops processing until RetryAfterCorrection or a reload clears Fault.
	/// </summary>
	void Stop(Exception ex){if(Fault.Length==0)Logger.LogError(ex);Fault=ex.Message;Status=L.Capture(()=>L.T("Verteilung angehalten: ")+Fault);pending.Clear();}
	internal void RetryAfterCorrection()
	{
		// Clearing discoverAt forces rediscovery on the next tick, while the ledger and its counts
		// are kept.
		Fault="";discoverAt=0;
		Status=L.Capture(()=>L.T("Prüfung wird wiederholt. Bereits abgearbeitete Vergaben bleiben abgeschlossen."));
	}
	/// <summary>
	/// Removes only this plugin's Harmony patches, and clears Instance only if it still points
	/// here.
	/// </summary>
	void OnDestroy(){historyLink?.Dispose();Page?.Dispose();harmony.UnpatchAll(Id);if(Instance==this)Instance=null;}

	internal ConfigEntry<bool> HistoryToasts;
	ShareLink historyLink;
	internal string HistoryConnection="";
	internal string historySession="";
	string noticeSession="";
	UpgradeHistorySnapshot previousHistory;
	readonly Dictionary<string,UpgradeHistorySnapshot> historyCache=new();

	void StartHistory()
	{
		HistoryToasts=Config.Bind("Statistik","ErhalteneUpgradesEinblenden",true,L.Help("Kurze Meldung über neue geteilte / Late-Join-Upgrades für dich. Keine Meldung für bereits vorhandene Zähler."));
		CoreServices.RegisterUpgradeHistory(Page,ReadHistory);
		historyLink=new ShareLink(this);
	}

	internal UpgradeHistorySnapshot ReadHistory(string player)=>HistoryPresentation.Localize(ReadWireHistory(player));

	/// <summary>
	/// Clients read through historyLink. On the host, a snapshot exists only for a settled, present
	/// player in a consistent round. Snapshots are cached per player until the next tick or a
	/// correction clears the cache. Rows cover types where the player has an origin, sorted by
	/// name, with the chance as a percentage or 0 when sharing is off.
	/// </summary>
	internal UpgradeHistorySnapshot ReadWireHistory(string player)
	{
		if(!GameBridge.Host)return historyLink?.Read(player);
		if(!GameBridge.Ready||Ledger==null||!initialized||Fault.Length>0||SaveId!=GameBridge.Save||loadedGeneration!=loadGeneration||!ReferenceEquals(runStats,StatsManager.instance.runStats)||!joinReadiness.Settled(player,Time.unscaledTime)||!present.Contains(player))return null;
		if(historyCache.TryGetValue(player,out var cached))return cached;
		var rows=new List<UpgradeHistoryRow>();
		bool canShare=Active.Value&&!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Vippy.SharedUpgradesPlus");
		foreach(var t in Types.Values.OrderBy(t=>t.Name,StringComparer.OrdinalIgnoreCase))
		{
			if(!Ledger.HasOrigin(t.Key,player)||!Normal(t,player,out var current,out _))continue;
			var rules=Rules[t.Key].Read();bool share=canShare&&rules.Enabled&&t.Problem.Length==0;
			// A Maximum of 0 is shown as unlimited; the mode decides whether the linear or banded
			// settings are described.
			string note=(share?"Teilen an":"Teilen pausiert/aus")+" · Garantie bis "+rules.Guaranteed+" · Maximum "+(rules.Maximum==0?"unbegrenzt":""+rules.Maximum)+" · "+(rules.Mode==ChanceMode.Linear?"Start "+rules.Start+" %, −"+rules.Drop+" Prozentpunkte/Stufe, mindestens "+rules.Minimum+" %":"Bereiche "+rules.Bands)+" · Late Join "+rules.Join;
			if(t.Problem.Length>0)note+=" · "+t.Problem;
			rows.Add(new(t.Key,t.Name,Ledger.Get(t.Key,player,"initial"),Ledger.Get(t.Key,player,"collected"),Ledger.Get(t.Key,player,"shared"),Ledger.Get(t.Key,player,"late"),Ledger.Get(t.Key,player,"offset"),Ledger.Get(t.Key,player,"offsetKnown")==1,t.Count(player),share?rules.Chance(current)*100:0,note));
		}
		var result=new UpgradeHistorySnapshot(historySession,"Vom Host erfasst · seit NM-Statistikbeginn",rows);
		historyCache[player]=result;return result;
	}

	/// <summary>
	/// Toasts count only increases between two snapshots of the same session, so counters present
	/// when a save loads produce no message. For example, Shared going from 2 to 3 adds "+1 name
	/// durch Teilen". At most three items are joined, and any further ones are pointed to the
	/// statistics.
	/// </summary>
	void TickHistory()
	{
		try
		{
			historyLink?.Tick();
			HistoryConnection="";
			var snapshot=ReadHistory(GameBridge.LocalId);
			// A null snapshot resets the baseline, so the next one starts fresh without toasts.
			if(snapshot==null){previousHistory=null;noticeSession="";return;}
			var rows=new List<string>();
			if(HistoryToasts.Value&&previousHistory!=null&&noticeSession==snapshot.Session)foreach(var row in snapshot.Rows)
			{
				var before=previousHistory.Rows.FirstOrDefault(r=>r.Key==row.Key);if(before==null)continue;
				int sharedChange=row.Shared-before.Shared,lateChange=row.LateJoin-before.LateJoin;
				if(sharedChange>0)rows.Add("+"+sharedChange+" "+row.Name+L.T(" durch Teilen"));
				if(lateChange>0)rows.Add("+"+lateChange+" "+row.Name+L.T(" durch Late Join"));
			}
			if(rows.Count>0)Page?.Notify(string.Join(" · ",rows.Take(3))+(rows.Count>3?L.T(" · weitere in deiner Statistik"):""),6);
			previousHistory=snapshot;noticeSession=snapshot.Session;
		}
		catch(Exception ex){HistoryConnection=L.T("Statistikübertragung vorübergehend nicht verfügbar: ")+ex.Message;}
	}

/// <summary>
/// Per type, holds the level before consumption, the personal flags, the confirmed keys and the
/// confirmed amounts.
/// </summary>
internal sealed class Consumption{
	internal string Player="";internal int ObjectId;internal string RepoKey="";internal float Time;
	internal readonly Dictionary<string,int>Before=new();internal readonly HashSet<string>Personal=new();internal readonly HashSet<string>Confirmed=new();internal readonly Dictionary<string,int>Amounts=new();
}
}

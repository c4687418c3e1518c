/*
 * End-to-end checks of the upgrade-sharing plugin: each test feeds newline-separated host commands
 * to HostRun, then looks for expected texts in what it returns, in the written config file or in
 * one config section. xUnit makes a new JobTests instance per test, so every test has its own
 * host, and tests that call Run twice rely on the first run's saves and files for the second.
 * Texts are German unless lang en comes first.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Nightmare.REPO.UpgradeShare.Tests;

/// <summary>
/// One test per job of shared/JOBS.md, each driving the plugin through the host program.
/// </summary>
public sealed class JobTests
{
    private readonly HostRun host = new();

    /// <summary>
    /// Splitting on the part yields one piece more than there are non-overlapping matches, so "a]
    /// b] c" with "]" gives 3 pieces and a count of 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    private static void Shows(string text, params string[] parts)
    {
        foreach (string part in parts) Assert.Contains(part, text);
    }

    [Fact]
    public void StartBindsConfigAndRegistersPageAndLobbyPrefix()
    {
        // Merely joining a room and drawing the menu must already show the lobby prefix and the
        // page and write the default switches and per-upgrade sections.
        string output = host.Run($"room {host.Room} 1\npanel");
        Shows(output, "Lobby: [Upgrade Share] room", "== Upgrade Share ==");
        Shows(File.ReadAllText(host.Config),
            "Aktiv = true",
            "WartezeitNachCharakterBereit = 3",
            "ErhalteneUpgradesEinblenden = true",
            "[Upgrade playerUpgradeCrouchRest]");
    }

    [Fact]
    public void NativeUseIsKeptByTheBuyerAndSharedWithOthers()
    {
        // wait 2 runs 20 frames; afterwards buyer 11 keeps Health 1 and player 22 holds a shared
        // 1.
        string output = host.Run(host.Round + "use 11 Health\nwait 2\nstats 11\nstats 22\npanel");
        Shows(output,
            "Health: benutzt von Ann; Ereignis 1.",
            "Geteilt: Bob · Health +1",
            "11: Health=1",
            "22: Health=1",
            "Host aktiv · 13 Upgrade-Typen erkannt.");
    }

    [Fact]
    public void RepoLibUseIsSharedOnlyWhenItsLevelChangeIsConfirmed()
    {
        // The first run registers Armor as a mod upgrade, so its use is confirmed and shared; the
        // second run loads s1 without it, and Bob's 1 from the first run's save must not rise to
        // 2.
        string output = host.Run(host.Round + "mod Armor\nwait 3\nuse 11 Armor\nwait 1\nstats 22\nsave");
        Shows(output, "Geteilt: Bob · Armor +1", "22: Armor=1");
        // Without the mod, the item of its upgrade is consumed but no mod grant confirms it.
        output = host.Run("load s1\njoin 11 Ann\njoin 22 Bob\nwait 5\nuse 11 Armor\nwait 5\nstats 22");
        Shows(output, "Armor: Gegenstand verbraucht, aber keine passende Mod-Vergabe bestätigt; nicht geteilt.", "22: Armor=1");
    }

    [Fact]
    public void LateJoinerWaitsThenCatchesUp()
    {
        // With the default 3 s wait, Cid, joining one second after the uses, is still shown
        // waiting; four seconds later both Speed uses arrive as one +2 grant.
        string output = host.Run($"room {host.Room} 1\nload s1\njoin 11 Ann 1\nwait 4\nuse 11 Speed\nuse 11 Speed\nwait 1\njoin 33 Cid 3\nwait 1\npanel\nwait 4\nstats 33");
        Shows(output, "Cid: Charakter bereit · noch ", "Late Join: Cid · Speed +2", "33: Speed=2");
    }

    [Fact]
    public void LegacyOffsetFileKeepsPersonalLevelsApart()
    {
        host.Run("load s1\njoin 22 Bob\nlevel 22 Health 5\nsave");
        // The legacy file is named by the SHA-256 of the save id and its revision by the SHA-256
        // of the save file, so it is written only after the first run's save; it records an offset
        // of 3 within Bob's actual 5, which the panel must show as 2 + (3) = 5.
        string save = Path.Combine(host.Root, "saves", "s1", "s1.es3"), folder = Path.Combine(host.Root, "BepInEx", "config", "NM_Host_Tools_REPO", "Spielstaende");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("s1"))) + ".json"),
            "{\"Format\":1,\"SaveId\":\"s1\",\"Revisions\":[{\"SaveSha256\":\"" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(save)))
            + "\",\"Stats\":[{\"SteamId\":\"22\",\"Stat\":\"playerUpgradeHealth\",\"ActualAtSave\":5,\"Offset\":3}]}]}");
        string output = host.Run("load s1\njoin 11 Ann\njoin 22 Bob\nwait 5\nclick Health\npanel");
        Assert.Contains("Bob: 2 + (3) = 5 · 100 %", output);
    }

    [Fact]
    public void LedgerSurvivesSaveMenuAndLoad()
    {
        string output = host.Run($"room {host.Room} 1\nload s1\njoin 11 Ann 1\nwait 4\nuse 11 Speed\nwait 1\njoin 33 Cid 3\nwait 5\nsave\nmenu\nwait 1\nload s1\nwait 5\nclick Speed\npanel\nstats 33");
        // The "] " in front matches the end of a ManualLogSource prefix, so only logged grants
        // count: the grant from before the save must not be repeated after menu and reload.
        Assert.Equal(1, Count(output, "] Late Join: Cid · Speed +1"));
        Shows(output, "Seit NM-Tracking verwendete Gegenstände dieses Typs: 1", "33: Speed=1");
    }

    [Fact]
    public void RuleEditorSavesValidRulesAndRefusesBadValues()
    {
        // Spe hides Health; the first rule save stores range mode with 1=30 and
        // guarantee-plus-random late join, giving Bob 30 % at level 0, while the second, with
        // minimum chance 95 above the start chance, is refused and leaves Mindestchance at 0.
        string output = host.Run(host.Round + """
            type Suche Spe
            click Speed
            type Garantiert 0
            click Chancenmodus
            type Nächste Stufe 1=30
            click Late Join: Garantie
            click Regel für dieses
            type Mindestchance 95
            click Regel für dieses
            panel
            """);
        Assert.DoesNotContain("[Health · Spiel]", output);
        Shows(output, "Bob: 0 + (0) = 0 · 30 %", "Chancen: 0–100 %, Mindestchance höchstens Startchance.");
        Shows(host.Section("Upgrade playerUpgradeSpeed"),
            "GarantiertBis = 0",
            "Chancenmodus = Bereiche",
            "Bereiche = 1=30",
            "LateJoin = GarantieUndZufall",
            "Mindestchance = 0");
    }

    [Fact]
    public void DefaultsLoadIntoTheDraftAndAllApplyWithBackup()
    {
        // The saved guarantee of 3 must be in the backup taken before all 33 defaults are applied,
        // and the live Health section then holds the default 20; loading a default into one rule's
        // draft saves nothing by itself.
        string output = host.Run("click Health\ntype Garantiert 3\nclick Regel für dieses\nclick NM-Standard für dieses\npanel\nclick 33 NM-Vorgaben");
        Assert.Contains("Vorgabe geladen. Zum Übernehmen die Regel unten speichern.", output);
        Assert.Contains("GarantiertBis = 3", File.ReadAllText(host.Config + ".before-nm-defaults.bak"));
        Assert.Contains("GarantiertBis = 20", host.Section("Upgrade playerUpgradeHealth"));
        Assert.Equal(33, Count(File.ReadAllText(host.Config), "[Upgrade "));
        // A client in another host's room is not offered the defaults.
        Assert.Contains("! no button: 33 NM-Vorgaben", host.Run($"room {host.Room} 2\nclick 33 NM-Vorgaben"));
    }

    [Fact]
    public void SwitchesStopSharingButKeepCounting()
    {
        // With both switches off the use still counts as event 1, but 22 gets no Health and the
        // toast switch is shown as ○ and saved as false.
        string output = host.Run(host.Round + "click Verteilung aktiv\nclick Erhaltene Upgrades\nwait 1\nuse 11 Health\nwait 1\nstats 22\npanel");
        Shows(output, "Verteilung aus; Käufe werden weiter gezählt.", "Health: benutzt von Ann; Ereignis 1.");
        Assert.DoesNotContain("22: Health", output);
        Assert.Contains("[○ Erhaltene Upgrades kurz einblenden]", output);
        Assert.Contains("ErhalteneUpgradesEinblenden = false", File.ReadAllText(host.Config));
    }

    [Fact]
    public void CatchUpCorrectionAppliesToNewcomersAndGoesBack()
    {
        // abc is refused with the range hint; the manual base 15 then gives newcomer Cid +15
        // though only one Health was used, Bob keeps 1, and going back shows the automatic count 1
        // again.
        string output = host.Run(host.Round + """
            use 11 Health
            wait 1
            click Health
            type Nachholstand gesamt abc
            click Nachholstand für diesen
            panel
            type Nachholstand gesamt 15
            click Nachholstand für diesen
            panel
            join 33 Cid 3
            wait 5
            click Wieder nur
            panel
            stats 22
            """);
        Shows(output,
            "Bitte eine ganze Zahl von 0–10000 eingeben.",
            "Aktuell: 15 · manuell korrigierte Basis",
            "Late Join: Cid · Health +15",
            "Aktuell: 1 · automatische Zählung",
            "22: Health=1");
    }

    [Fact]
    public void StatisticsShowEachPlayersRows()
    {
        string output = host.Run(host.Round + "use 11 Health\nwait 2\nclick Statistik: Bob\nclick Health\npanel");
        Shows(output,
            "Health: Start 0 · erhalten 0 · geteilt 1 · Late Join 0 · gesamt 1 · Chance 100 % · Teilen an · Garantie bis 20",
            "Bob: 1 + (0) = 1 · 100 %");
    }

    [Fact]
    public void FailedGrantStopsUntilRetryWithoutRepeating()
    {
        // Chances of 100 make the grant certain and Bob at int.MaxValue cannot take +1, so sharing
        // stops; after lowering Bob to 3 and retrying, the next use is event 2 and Bob ends at 4,
        // not 5, so the failed event is not granted again.
        string output = host.Run(host.Round + """
            click Health
            type Startchance 100
            type Mindestchance 100
            click Regel für dieses
            level 22 Health 2147483647
            use 11 Health
            wait 1
            panel
            level 22 Health 3
            click Nach Korrektur erneut
            wait 1
            use 11 Health
            wait 1
            stats 22
            """);
        Shows(output,
            "Verteilung angehalten: ",
            "Korrektur erst als Host bei fertig geladenem Spielstand und fehlerfreier Verteilung möglich.",
            "Health: benutzt von Ann; Ereignis 2.",
            "22: Health=4");
    }

    [Fact]
    public void ClientSeesItsOwnStatisticsFromTheHost()
    {
        // A second host in English joins this room as actor 2 with Bob as its local player and
        // shows the host's report of Bob's shared Health from the first run.
        host.Run(host.Round + "use 11 Health\nwait 2");
        string output = new HostRun().Run($"lang en\nroom {host.Room} 2\njoin 11 Ann 1\njoin 22 Bob 2\nwait 2\npanel");
        Shows(output,
            "The host tracks and distributes upgrades.",
            "Host report received ",
            "Health: initial 0 · collected 0 · shared 1 · late join 0 · total 1 · chance 100 % · Sharing enabled · Guaranteed up to 20");
    }

    [Fact]
    public void SharedUpgradeShowsAToast()
    {
        Assert.Contains("Toast: +1 Health durch Teilen", host.Run(host.Round + "use 22 Health\nwait 2"));
    }

    [Fact]
    public void EnglishCoreLanguageShowsEnglishTexts()
    {
        string output = host.Run("lang en\n" + host.Round + "use 11 Health\nwait 2\nclick Health\npanel");
        Shows(output, "Host active · 13 upgrade types detected.", "Shared: Bob · Health +1");
        foreach (string german in new[] { "Verteilung", "Spieler", "Spiel]", "Teilen", "Garantie bis", "Stufe" }) Assert.DoesNotContain(german, output);
    }

    [Fact]
    public void StoredModTypesCanBeSetBeforeTheRound()
    {
        // The config names a type Foo that nothing registers; the panel must list it as
        // foreign-mod tracking with its stored 40, beside 13 rows marked as game types.
        Directory.CreateDirectory(Path.GetDirectoryName(host.Config));
        File.WriteAllText(host.Config, "[Upgrade playerUpgradeFoo]\nStartchance = 40\n");
        string output = host.Run("click Foo\npanel");
        Assert.Equal(13, Count(output, " · Spiel · Hinweis]"));
        Shows(output,
            "[Foo · Fremdmod / nur Tracking · Hinweis]",
            "Vorab-Konfiguration; Vergabe-Anbindung wird in der Runde geprüft.",
            "Startchance in %\n  > 40");
    }

    [Fact]
    public void SharedUpgradesPlusPausesSharing()
    {
        // Registering a plugin under that GUID pauses distribution: the use is still recorded, but
        // 22 gets nothing.
        string output = host.Run(host.Round + "plugin Vippy.SharedUpgradesPlus\nwait 1\nuse 11 Health\nwait 1\nstats 22\npanel");
        Shows(output,
            "SharedUpgradesPlus ist noch geladen. NM-Verteilung pausiert; alten Sharing-Mod entfernen.",
            "Health: benutzt von Ann; Ereignis 1.");
        Assert.DoesNotContain("22: Health", output);
    }
}

/*
 * These xUnit tests check upgrade-sharing behaviour. They cover the chance curve from ShareRules,
 * the exact messages Validate gives for broken limits, and reading upgrade keys from a config
 * file. They also cover how ShareLedger deals catch-up upgrades to joining players and how an
 * overridden catch-up total behaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Nightmare.REPO.UpgradeShare.Tests;

public sealed class RuleTests
{
    [Fact]
    public void ChanceFollowsGuaranteeDropBandsAndMaximum()
    {
        ShareRules health = DefaultRules.For("playerUpgradeHealth");
        // The default health rules are expected to give certainty at 19, then 90% at 20 and 85% at
        // 21, and nothing by 38.
        Assert.Equal(1, health.Chance(19));
        Assert.Equal(0.90, health.Chance(20), 9);
        Assert.Equal(0.85, health.Chance(21), 9);
        Assert.Equal(0, health.Chance(38), 9);
        // Even ten levels past a 50% start with a 10-point drop, the chance is expected to rest at
        // the 20% minimum.
        Assert.Equal(0.2, new ShareRules { Guaranteed = 0, Start = 50, Drop = 10, Minimum = 20 }.Chance(10), 9);
        var bands = new ShareRules { Guaranteed = 10, Start = 70, Mode = ChanceMode.Bereiche, Bands = "21=90;31=50;41=0" };
        // Band keys are the next level, so level 10 looks up 11, which is below the first band and
        // keeps the 70% start. Level 29 looks up 30, which falls in the 21 band (90%), and level
        // 30 looks up 31 (50%).
        Assert.Equal(0.7, bands.Chance(10), 9);
        Assert.Equal(0.9, bands.Chance(29), 9);
        Assert.Equal(0.5, bands.Chance(30), 9);
        Assert.Equal(0, bands.Chance(45), 9);
        var capped = new ShareRules { Guaranteed = 3, Maximum = 3 };
        Assert.Equal(1, capped.Chance(2));
        // Maximum makes the chance zero once the level reaches it, even though the guarantee would
        // otherwise still apply.
        Assert.Equal(0, capped.Chance(3));
    }

    [Fact]
    public void ValidateRefusesEachBrokenLimit()
    {
        // Checking the exact message ties each refused case to the rule group it breaks.
        void Refused(ShareRules rules, string message) => Assert.Equal(message, Assert.Throws<ArgumentException>(rules.Validate).Message);
        const string limits = "Grenzen: 0–10000; Maximum 0 = unbegrenzt, sonst mindestens Garantiegrenze.";
        const string chances = "Chancen: 0–100 %, Mindestchance höchstens Startchance.";
        const string bands = "Bereiche z. B. 21=90;31=50;41=0. Zahlen links sind die nächsten Upgrade-Stufen.";
        Refused(new ShareRules { Guaranteed = 5, Maximum = 3 }, limits);
        Refused(new ShareRules { Guaranteed = 10001 }, limits);
        Refused(new ShareRules { Start = 50, Minimum = 60 }, chances);
        Refused(new ShareRules { Drop = double.NaN }, chances);
        Refused(new ShareRules { Bands = "x" }, bands);
        Refused(new ShareRules { Bands = "31=50;21=90" }, bands);
        Refused(new ShareRules { Bands = "21=120" }, bands);
        // An empty band string and a maximum equal to the guarantee are both accepted.
        new ShareRules { Bands = "", Maximum = 5, Guaranteed = 5 }.Validate();
    }

    [Fact]
    public void StoredUpgradeKeysReadsSectionHeadersOnly()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.cfg");
        // A file that does not exist gives no keys rather than an error.
        Assert.Empty(StoredUpgradeKeys.Read(path));
        File.WriteAllText(path, "[Allgemein]\nAktiv = true\n[Upgrade playerUpgradeFoo]\n[Upgrade playerUpgradeExtra Life]\n[Upgrade other]\n");
        // Only "Upgrade playerUpgrade…" headers count, and names keep their inner spaces. Key
        // lines and other sections are ignored.
        Assert.Equal(["playerUpgradeFoo", "playerUpgradeExtra Life"], StoredUpgradeKeys.Read(path));
        File.WriteAllText(path, new string('#', 1_000_001));
        // A file of just over a million characters is refused before it is parsed.
        Assert.Equal("Upgrade-Konfiguration ist unerwartet groß.", Assert.Throws<InvalidDataException>(() => StoredUpgradeKeys.Read(path)).Message);
    }

    [Fact]
    public void CatchUpFollowsTheJoinModeAndDealsEachUseOnce()
    {
        var ledger = new ShareLedger(new Dictionary<string, int>(), "save");
        for (int i = 0; i < 15; i++) ledger.Next("k");
        var rules = new ShareRules { Guaranteed = 10, Start = 0, Minimum = 0, Join = JoinMode.Garantie };
        Assert.Equal(10, ledger.CatchUp("k", "a", 0, rules, []));
        // Player "a" was already dealt its uses, so a second call gives nothing.
        Assert.Equal(0, ledger.CatchUp("k", "a", 10, rules, []));
        rules.Join = JoinMode.GarantieUndZufall;
        Assert.Equal(10, ledger.CatchUp("k", "b", 0, rules, []));
        rules.Start = rules.Minimum = 100;
        rules.Maximum = 12;
        // With a certain chance, the maximum of 12 limits the 15 recorded uses.
        Assert.Equal(12, ledger.CatchUp("k", "c", 0, rules, []));
        rules.Join = JoinMode.Durchschnitt;
        Assert.Equal(3, ledger.CatchUp("k", "d", 2, rules, [4, 7]));
        Assert.Equal(0, ledger.CatchUp("k", "e", 2, rules, []));
        rules.Enabled = false;
        Assert.Equal(0, ledger.CatchUp("k", "f", 0, rules, []));
        rules.Enabled = true;
        // A player whose peers hold more still gets nothing, but is marked as seen.
        Assert.Equal(0, ledger.CatchUp("k", "f", 0, rules, [20]));
        Assert.True(ledger.Seen("k", "f"));
        // The roll of a use is fixed by save, type, player and number.
        Assert.Equal(new ShareLedger(new Dictionary<string, int>(), "save").Roll("k", "a", 3), ledger.Roll("k", "a", 3));
    }

    [Fact]
    public void CorrectedCatchUpTotalCountsOnAndGoesBack()
    {
        var ledger = new ShareLedger(new Dictionary<string, int>(), "save");
        ledger.Next("k");
        ledger.Next("k");
        ledger.Ack("k", "settled", 2);
        ledger.SetCatchUpTotal("k", 15);
        ledger.Next("k");
        // The override of 15 keeps counting, so one more use makes it 16.
        Assert.Equal(16, ledger.CatchUpTotal("k"));
        ledger.AckCorrection("k", "settled");
        var rules = new ShareRules { Guaranteed = 100, Join = JoinMode.Garantie };
        Assert.Equal(0, ledger.CatchUp("k", "settled", 3, rules, []));
        Assert.Equal(16, ledger.CatchUp("k", "new", 0, rules, []));
        ledger.SetCatchUpTotal("k", null);
        Assert.False(ledger.HasCatchUpCorrection("k"));
        // Clearing the override falls back to the three uses actually recorded.
        Assert.Equal(3, ledger.CatchUpTotal("k"));
        Assert.Equal("Nachholstand: 0–10000.", Assert.Throws<ArgumentException>(() => ledger.SetCatchUpTotal("k", 10001)).Message);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Nightmare.REPO.Localization;

namespace Nightmare.REPO.UpgradeShare;

/// <summary>
/// The per-save ledger of uses, shares, catch-up and offsets. Every number lives in the game's run stats under a key
/// prefix of its own, so the game saves it with the save file. Absent numbers are 0.
/// </summary>
internal sealed class ShareLedger
{
    private const string Prefix = "NMUpgradeShare|";
    private readonly Dictionary<string, int> stats;
    private readonly string saveId;

    internal ShareLedger(Dictionary<string, int> runStats, string saveId)
    {
        stats = runStats;
        this.saveId = saveId;
    }

    private static string Name(string key, string player, string field) => Prefix + key + "|" + player + "|" + field;

    internal int Get(string key, string player, string field) => stats.TryGetValue(Name(key, player, field), out int value) ? value : 0;
    internal void Put(string key, string player, string field, int value) => stats[Name(key, player, field)] = value;
    internal void Record(string key, string player, string field, int amount) => Put(key, player, field, checked(Get(key, player, field) + amount));

    internal void Offset(string key, string player, int offset)
    {
        Put(key, player, "offset", offset);
        Put(key, player, "offsetKnown", 1);
    }

    internal int Normal(string key, string player, int owned) => owned - Get(key, player, "offset");

    /// <summary>
    /// Only the first call for a player and type stores the initial regular level.
    /// </summary>
    internal void BeginOrigin(string key, string player, int regularLevel)
    {
        if (HasOrigin(key, player)) return;
        Put(key, player, "initial", regularLevel);
        Put(key, player, "origin", 1);
    }

    internal bool HasOrigin(string key, string player) => Get(key, player, "origin") == 1;

    /// <summary>
    /// Records a new use of the type and returns its number, counted from 1.
    /// </summary>
    internal int Next(string key)
    {
        Record(key, "", "events", 1);
        return Events(key);
    }

    internal int Events(string key) => Get(key, "", "events");

    /// <summary>
    /// A correction to T made when there were E0 uses puts use n at T + (n − E0); without one, use n stands at n.
    /// </summary>
    private int Position(string key, int number) =>
        HasCatchUpCorrection(key) ? Get(key, "", "correctionTotal") + number - Get(key, "", "correctionEvents") : number;

    internal int CatchUpTotal(string key) => Position(key, Events(key));
    internal bool HasCatchUpCorrection(string key) => Get(key, "", "correction") == 1;

    /// <summary>
    /// Null returns to counting the recorded uses. Later uses add to a corrected total too.
    /// </summary>
    internal void SetCatchUpTotal(string key, int? total)
    {
        if (total is < 0 or > 10000) throw new ArgumentException(L.T("Nachholstand: 0–10000."));
        Put(key, "", "correction", total.HasValue ? 1 : 0);
        Put(key, "", "correctionTotal", total ?? 0);
        Put(key, "", "correctionEvents", Events(key));
    }

    /// <summary>
    /// What is dealt with never goes down, so an acknowledgement can't hand out a chance a second time.
    /// </summary>
    private void Deal(string key, string player, int position)
    {
        Put(key, player, "dealt", Math.Max(Get(key, player, "dealt"), position));
        Put(key, player, "seen", 1);
    }

    internal void Ack(string key, string player, int number) => Deal(key, player, Position(key, number));
    internal void AckCorrection(string key, string player) => Deal(key, player, CatchUpTotal(key));
    internal bool Seen(string key, string player) => Get(key, player, "seen") == 1;

    /// <summary>
    /// A fraction in [0, 1) fixed by the save, type, player and number, so a roll is the same every time it is made.
    /// </summary>
    internal double Roll(string key, string player, int number)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(saveId + "\n" + key + "\n" + player + "\n" + number));
        return (BitConverter.ToUInt64(hash, 0) >> 11) / (double)(1UL << 53);
    }

    /// <summary>
    /// The levels a settled newcomer gets now for the attempts still owed. Afterwards every attempt up to the current
    /// total is dealt with, whatever was granted, so none is rolled twice and none skipped while sharing was off is
    /// paid later.
    /// </summary>
    internal int CatchUp(string key, string player, int regularLevel, ShareRules rules, IReadOnlyCollection<int> others)
    {
        int total = CatchUpTotal(key), dealt = Get(key, player, "dealt");
        int owed = Math.Max(0, total - dealt);
        Deal(key, player, total);
        if (!rules.Enabled || rules.Join == JoinMode.Aus) return 0;
        int level = regularLevel;
        for (int attempt = 1; attempt <= owed; attempt++)
        {
            double chance = rules.Chance(level);
            bool granted = rules.Join switch
            {
                JoinMode.Garantie => level < rules.Guaranteed && chance >= 1,
                JoinMode.GarantieUndZufall => Roll(key, player, dealt + attempt) < chance,
                // The average of the established players, rounded down; the maximum still holds.
                _ => others.Count > 0 && level < Math.Floor(others.Average()) && (rules.Maximum == 0 || level < rules.Maximum),
            };
            if (granted) level++;
            else if (rules.Join != JoinMode.GarantieUndZufall) break;
        }
        return level - regularLevel;
    }
}

/*
 * Moves upgrade-history statistics from the host to clients and prepares them for display. On the
 * host, HistoryDelivery decides between a full snapshot, a heartbeat or nothing, and
 * HistoryProtocol encodes snapshots into a bounded, length-prefixed binary form. On a client,
 * HistoryInbox accepts only the master's messages with the expected token and a rising sequence,
 * decodes them, and lets them expire after 15 seconds. HistoryPresentation translates rule texts
 * for non-German clients. JoinReadiness and LateJoinReadiness decide when a joining player has
 * settled long enough to be caught up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Nightmare.REPO.Core;
using Nightmare.REPO.Localization;

namespace Nightmare.REPO.UpgradeShare;

internal sealed class HistoryDelivery
{
    internal UpgradeHistorySnapshot Last;
    internal int Sequence;
    private float fullAt;
    private float sentAt;

    /// <summary>
    /// Full when nothing was sent yet, the clock ran backwards, the full interval passed (60 s
    /// modern, 4 s otherwise) or the content changed; e.g. modern, full and send at 0, unchanged
    /// content: now 12 gives Heartbeat and now 61 gives Full. Non-modern receivers never get
    /// heartbeats.
    /// </summary>
    internal HistorySend Due(UpgradeHistorySnapshot value, float now, bool modern)
    {
        if (Last is null || now < sentAt || now - fullAt >= (modern ? 60f : 4f) || !Same(Last, value)) return HistorySend.Full;
        return modern && now - sentAt >= 10f ? HistorySend.Heartbeat : HistorySend.None;
    }

    internal void Sent(UpgradeHistorySnapshot value, int sequence, float now, HistorySend kind)
    {
        // Every send restarts the heartbeat timer, but only a full send replaces the remembered
        // snapshot, sequence and full-send time.
        sentAt = now;
        if (kind != HistorySend.Full) return;
        Last = value;
        Sequence = sequence;
        fullAt = now;
    }

    internal static bool Same(UpgradeHistorySnapshot a, UpgradeHistorySnapshot b)
    {
        // Rows are compared in order, so reordered rows count as a change; Source is not compared.
        if (a.Session != b.Session || a.Rows.Count != b.Rows.Count) return false;
        for (int i = 0; i < a.Rows.Count; i++)
        {
            UpgradeHistoryRow r = a.Rows[i], s = b.Rows[i];
            if (r.Key != s.Key || r.Name != s.Name || r.Initial != s.Initial || r.Collected != s.Collected || r.Shared != s.Shared
                || r.LateJoin != s.LateJoin || r.Offset != s.Offset || r.OffsetKnown != s.OffsetKnown || r.Total != s.Total
                || r.ChancePercent != s.ChancePercent || r.Rule != s.Rule)
                return false;
        }
        return true;
    }
}

/// <summary>
/// Translates host-sent rule and source texts into the local language while keeping all numbers.
/// </summary>
internal static class HistoryPresentation
{
    // Host-relayed dynamic state carries the host session/upgrade keys. Keep current generated labels
    // authoritative and translate only those stable values locally for non-German clients.
    internal static UpgradeHistorySnapshot Localize(UpgradeHistorySnapshot snapshot)
    {
        // German clients get the same instance back; others get a new snapshot.
        if (snapshot is null || L.Language == "de") return snapshot;
        return new UpgradeHistorySnapshot(snapshot.Session, L.T(snapshot.Source), snapshot.Rows.Select(row => new UpgradeHistoryRow(
            row.Key, row.Name, row.Initial, row.Collected, row.Shared, row.LateJoin, row.Offset, row.OffsetKnown,
            row.Total, row.ChancePercent, Rule(row.Rule))));
    }

    /// <summary>
    /// Replaced in array order; "GarantieUndZufall" and " · Garantie bis " precede "Garantie" so
    /// the longer phrases are translated before the shorter one could split them.
    /// </summary>
    private static readonly string[] RuleWords = ["Teilen pausiert/aus", "Teilen an", " · Garantie bis ", " · Maximum ", "unbegrenzt",
        " Prozentpunkte/Stufe, mindestens ", "GarantieUndZufall", "Durchschnitt", "Garantie", "Aus", "Bereiche "];

    private static string Rule(string rule)
    {
        // Only rules with one of the two sharing prefixes are changed. A translation key longer
        // than 35 characters that forms the tail after " · " is swapped for its translation first,
        // keeping the separator; the first match wins.
        if (!rule.StartsWith("Teilen an · ", StringComparison.Ordinal) && !rule.StartsWith("Teilen pausiert/aus · ", StringComparison.Ordinal)) return rule;
        foreach (KeyValuePair<string, string> pair in L.Translations)
            if (pair.Key.Length > 35 && rule.EndsWith(" · " + pair.Key, StringComparison.Ordinal))
            {
                rule = rule[..^(pair.Key.Length)] + pair.Value;
                break;
            }
        foreach (string word in RuleWords) rule = rule.Replace(word, L.T(word));
        return rule;
    }
}

internal static class HistoryProtocol
{
    /// <summary>
    /// Both limits are enforced on encode and again on decode.
    /// </summary>
    internal const int MaxBytes = 60_000;
    internal const int MaxRows = 128;

    /// <summary>
    /// Layout: int version 1, session text, row count, then per row key, name, five ints, the
    /// offset-known flag, total as int, chance as double and rule text, matching what Decode reads.
    /// </summary>
    internal static byte[] Encode(UpgradeHistorySnapshot snapshot)
    {
        if (snapshot.Rows.Count > MaxRows) throw new InvalidDataException(L.T("Zu viele Upgrade-Typen für die Statistikübertragung (max. 128)."));
        using var result = new MemoryStream();
        using (var writer = new BinaryWriter(result, Encoding.UTF8, true))
        {
            writer.Write(1);
            Text(writer, snapshot.Session, 64);
            writer.Write(snapshot.Rows.Count);
            foreach (UpgradeHistoryRow row in snapshot.Rows)
            {
                Text(writer, row.Key, 180); Text(writer, row.Name, 180);
                writer.Write(row.Initial); writer.Write(row.Collected); writer.Write(row.Shared); writer.Write(row.LateJoin);
                writer.Write(row.Offset); writer.Write(row.OffsetKnown); writer.Write(row.Total); writer.Write(row.ChancePercent);
                Text(writer, row.Rule, 1_200);
            }
            // The size check runs after everything is written, so an oversized snapshot throws
            // instead of being truncated.
            if (result.Length > MaxBytes) throw new InvalidDataException(L.T("Statistik zu groß für die Übertragung."));
            return result.ToArray();
        }
    }

    /// <summary>
    /// The prefix is a 4-byte UTF-8 byte count and the limit is in bytes, not characters.
    /// </summary>
    private static void Text(BinaryWriter writer, string text, int max)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > max) throw new InvalidDataException(L.T("Statistiktext zu lang."));
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private static string Text(BinaryReader reader, int max)
    {
        int length = reader.ReadInt32();
        // Length is checked before reading, so a corrupt prefix cannot request a huge buffer.
        if (length < 0 || length > max) throw new InvalidDataException();
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        // The throwing decoder rejects invalid UTF-8; Decode catches that as an ArgumentException.
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    /// <summary>
    /// Returns null for any malformed, oversized or unknown-version input instead of throwing.
    /// </summary>
    internal static UpgradeHistorySnapshot Decode(byte[] bytes)
    {
        if (bytes.Length > MaxBytes) return null;
        try
        {
            using var input = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(input, Encoding.UTF8, true);
            if (reader.ReadInt32() != 1) return null;
            string session = Text(reader, 64);
            int count = reader.ReadInt32();
            // A snapshot without a session is rejected.
            if (session.Length == 0 || count < 0 || count > MaxRows) return null;
            List<UpgradeHistoryRow> rows = [];
            HashSet<string> keys = [];
            for (int i = 0; i < count; i++)
            {
                string key = Text(reader, 180), name = Text(reader, 180);
                int initial = reader.ReadInt32(), collected = reader.ReadInt32(), shared = reader.ReadInt32();
                int lateJoin = reader.ReadInt32(), offset = reader.ReadInt32();
                bool offsetKnown = reader.ReadBoolean();
                int total = reader.ReadInt32();
                double chance = reader.ReadDouble();
                string rule = Text(reader, 1_200);
                // Any bad row (wrong prefix, repeated key, negative count, chance outside 0–100 or
                // not finite) discards the whole snapshot; offset alone may be negative.
                if (!key.StartsWith("playerUpgrade", StringComparison.Ordinal) || !keys.Add(key) || initial < 0 || collected < 0 || shared < 0 || lateJoin < 0 || total < 0 || double.IsNaN(chance) || double.IsInfinity(chance) || chance < 0 || chance > 100) return null;
                rows.Add(new UpgradeHistoryRow(key, name, initial, collected, shared, lateJoin, offset, offsetKnown, total, chance, rule));
            }
            // Trailing bytes also reject it; the source label is set locally because it is not
            // part of the encoding.
            return input.Position == input.Length
                ? new UpgradeHistorySnapshot(session, L.T("Vom aktuellen Host · Erfassung seit NM-Statistikbeginn"), rows)
                : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException) { return null; }
    }
}

internal sealed class HistoryInbox
{
    internal UpgradeHistorySnapshot Snapshot;
    private int sequence = -1;
    private float received;
    internal void Clear() { Snapshot = null; sequence = -1; received = 0; }

    /// <summary>
    /// A heartbeat only refreshes the receive time of the snapshot already held, and only when it
    /// carries exactly that snapshot's sequence.
    /// </summary>
    internal bool Touch(int sender, int master, string token, string expectedToken, int next, float now)
    {
        if (Snapshot is null || master <= 0 || sender != master || expectedToken.Length == 0 || token != expectedToken || next != sequence) return false;
        received = now;
        return true;
    }

    internal bool Accept(int sender, int master, string token, string expectedToken, int next, byte[] bytes, float now)
    {
        // A full message needs a positive master as sender, a non-empty matching token and a
        // strictly higher sequence.
        if (master <= 0 || sender != master || expectedToken.Length == 0 || token != expectedToken || next <= sequence) return false;
        UpgradeHistorySnapshot decoded = HistoryProtocol.Decode(bytes);
        // State changes only after a successful decode, so a bad payload keeps the old snapshot.
        if (decoded is null) return false;
        Snapshot = decoded;
        sequence = next;
        received = now;
        return true;
    }

    internal UpgradeHistorySnapshot Current(float now)
    {
        // Expires after 15 s or when the clock ran backwards; the shown age is truncated, e.g. 7.9
        // s shows as 7.
        if (Snapshot is null || now < received || now - received > 15f) return null;
        return new UpgradeHistorySnapshot(Snapshot.Session, L.T("Host-Meldung vor ") + ((int)(now - received)).ToString()
            + L.T(" s · seit NM-Statistikbeginn"), Snapshot.Rows);
    }
}

internal sealed class JoinReadiness
{
    private sealed class Entry { internal object Avatar; internal int Connection; internal float Delay; internal bool Ready;
        internal float Since = float.NaN; internal bool Pending = true; }
    private readonly Dictionary<string, Entry> entries = [];

    internal void Observe(string id, object avatar, int connection, bool ready, float now, float delay)
    {
        // A new avatar object or connection for the same ID replaces the entry, which restarts
        // Pending and the settle timer.
        if (!entries.TryGetValue(id, out Entry entry) || entry.Avatar != avatar || entry.Connection != connection)
            entries[id] = entry = new Entry { Avatar = avatar, Connection = connection };
        // Delay is clamped to 1–30 s, with 3 s for NaN or infinity.
        entry.Delay = float.IsNaN(delay) || float.IsInfinity(delay) ? 3f : Math.Max(1f, Math.Min(30f, delay));
        entry.Ready = ready;
        // Falling out of readiness reopens Pending even after Complete.
        if (!ready) { entry.Since = float.NaN; entry.Pending = true; return; }
        // Since keeps the first ready observation, so readiness must last unbroken.
        if (float.IsNaN(entry.Since) || now < entry.Since) entry.Since = now;
    }

    /// <summary>
    /// Unknown IDs count as pending.
    /// </summary>
    internal bool Pending(string id) { return !entries.TryGetValue(id, out Entry entry) || entry.Pending; }

    internal bool Settled(string id, float now)
    {
        // E.g. first ready at 10 with delay 3: now 13 is settled, now 12 is not.
        return entries.TryGetValue(id, out Entry entry) && entry.Ready
            && !float.IsNaN(entry.Since) && now - entry.Since >= entry.Delay;
    }

    internal bool CanCatchUp(string id, float now) { return Pending(id) && Settled(id, now); }

    /// <summary>
    /// -1 for unknown or not-ready players; otherwise time left, e.g. since 10, delay 3, now 11.5
    /// gives 1.5.
    /// </summary>
    internal float Remaining(string id, float now)
    {
        return entries.TryGetValue(id, out Entry entry) && entry.Ready
            ? Math.Max(0f, entry.Delay - (now - entry.Since)) : -1f;
    }

    internal void Complete(string id) { if (entries.TryGetValue(id, out Entry entry)) entry.Pending = false; }
    internal void Keep(IEnumerable<string> ids)
    {
        HashSet<string> current = new(ids);
        // ToArray takes the stale keys before removal so the dictionary is not changed during
        // enumeration.
        foreach (string old in entries.Keys.Where(id => !current.Contains(id)).ToArray()) entries.Remove(old);
    }
    internal void Clear() => entries.Clear();
}

internal static class LateJoinReadiness
{
    /// <summary>
    /// Ready when the plugin reports itself disabled or has no entry for the actor; otherwise only
    /// when the entry's State reads "Done". An unreadable table or any exception means not ready.
    /// </summary>
    internal static bool Ready(Type pluginType, int actor, out string reason)
    {
        reason = "";
        try
        {
            MethodInfo enabled = pluginType.GetMethod("IsStaticModEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (enabled?.Invoke(null, null) is bool value && !value) return true;
            if (pluginType.GetField("_lateJoinEntries", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) is not System.Collections.IDictionary entries)
            { reason = L.T("Late-Join-Status nicht lesbar; Vergabe wartet."); return false; }
            if (!entries.Contains(actor)) return true;
            object entry = entries[actor];
            string state = entry?.GetType().GetField("State", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(entry)?.ToString() ?? L.T("Unbekannt");
            if (state == "Done") return true;
            reason = "Late Join Now: " + state;
            return false;
        }
        catch { reason = L.T("Late-Join-Status vorübergehend nicht verfügbar."); return false; }
    }
}

internal static class LoadingReadiness
{
    /// <summary>
    /// Completion matters only when an animation is expected.
    /// </summary>
    internal static bool AnimationReady(bool expected, bool completed) => !expected || completed;
}

// Stand-in for the core mod Nightmare.REPO.Core: the language setting, the menu pages of add-ons (the host program
// draws them), toasts printed as lines, lobby prefixes, the statistics view, and the offset service. The offset
// provider would be the separate host-tools mod, which is not here: without it GetOffset answers ready and not known.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Nightmare.REPO.Core
{
    public static class CoreApi
    {
        public static string Language { get; set; } = "de";
        public static readonly List<AddonHandle> Pages = new();

        public static AddonHandle Register(AddonDefinition definition)
        {
            var handle = new AddonHandle(definition);
            Pages.Add(handle);
            return handle;
        }
    }

    public sealed class AddonDefinition
    {
        public AddonDefinition(string id, string name, string version, string description, Action<AddonUi> draw)
        {
            Draw = draw;
        }

        public Action<AddonUi> Draw { get; }
        public Func<string> NameProvider { get; set; }
        public Func<string> DescriptionProvider { get; set; }
    }

    public sealed class AddonHandle : IDisposable
    {
        internal AddonHandle(AddonDefinition definition) { Definition = definition; }
        public AddonDefinition Definition { get; }
        public void Notify(string text, float seconds) => Console.WriteLine("Toast: " + text);
        public void Dispose() => CoreApi.Pages.Remove(this);
    }

    public sealed class AddonUi
    {
        public readonly GUIStyle Title = new(), Heading = new(), Body = new(), Small = new(), Notice = new(), Danger = new(),
            Button = new(), Selected = new(), TextField = new();
    }

    public readonly record struct OffsetQuery(string SaveId, string Player, string UpgradeKey, int Owned);
    public readonly record struct OffsetResult(bool Ready, bool Known, int Offset, bool PersonalChange);

    public static class CoreServices
    {
        private static readonly List<(AddonHandle Owner, string Prefix)> prefixes = new();
        internal static Func<string, UpgradeHistorySnapshot> History;

        public static bool HasOffsetProvider => false;
        public static OffsetResult GetOffset(OffsetQuery query) => new(true, false, 0, false);
        public static void RegisterLobbyPrefix(AddonHandle owner, string prefix) => prefixes.Add((owner, prefix));
        public static void RegisterUpgradeHistory(AddonHandle owner, Func<string, UpgradeHistorySnapshot> provider) => History = provider;

        /// <summary>The lobby name with the prefixes of the pages that are still registered.</summary>
        public static string LobbyName(string name) =>
            string.Concat(prefixes.Where(p => CoreApi.Pages.Contains(p.Owner)).Select(p => p.Prefix + " ")) + name;
    }

    public static class CoreReflection
    {
        /// <summary>An instance or static field, public or not, declared on the type or one of its base types.</summary>
        public static FieldInfo Field(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
                if (current.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } field)
                    return field;
            return null;
        }
    }

    public sealed class UpgradeHistorySnapshot
    {
        public UpgradeHistorySnapshot(string session, string source, IEnumerable<UpgradeHistoryRow> rows)
        {
            Session = session;
            Source = source;
            Rows = rows.ToList();
        }

        public string Session { get; }
        public string Source { get; }
        public IReadOnlyList<UpgradeHistoryRow> Rows { get; }
    }

    public sealed record UpgradeHistoryRow(string Key, string Name, int Initial, int Collected, int Shared, int LateJoin, int Offset,
        bool OffsetKnown, int Total, double ChancePercent, string Rule);

    public static class UpgradeHistoryView
    {
        /// <summary>Draws the registered provider's snapshot of the player: its source, then one line per row.</summary>
        public static void Draw(AddonUi ui, string player, bool remote)
        {
            UpgradeHistorySnapshot snapshot = CoreServices.History?.Invoke(player);
            bool de = CoreApi.Language == "de";
            if (snapshot is null)
            {
                GUILayout.Label(de ? "Keine Statistik verfügbar." : "No statistics available.", ui.Small);
                return;
            }
            string[] w = de ? ["Start", "erhalten", "geteilt", "Late Join", "Offset", "gesamt", "Chance"]
                : ["initial", "collected", "shared", "late join", "offset", "total", "chance"];
            GUILayout.Label(snapshot.Source, ui.Small);
            foreach (UpgradeHistoryRow r in snapshot.Rows)
                GUILayout.Label($"{r.Name}: {w[0]} {r.Initial} · {w[1]} {r.Collected} · {w[2]} {r.Shared} · {w[3]} {r.LateJoin}"
                    + (r.OffsetKnown ? $" · {w[4]} {r.Offset}" : "") + $" · {w[5]} {r.Total} · {w[6]} {r.ChancePercent:0.#} % · {r.Rule}", ui.Body);
        }
    }
}

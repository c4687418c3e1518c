using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Nightmare.REPO.Localization;

namespace Nightmare.REPO.UpgradeShare;

internal enum ChanceMode { Linear, Bereiche }

/// <summary>
/// The order matters: the panel steps through the modes with % 4, and its help text lists them so.
/// </summary>
internal enum JoinMode { Aus, Garantie, GarantieUndZufall, Durchschnitt }

/// <summary>
/// The sharing rule of one upgrade type. Levels are regular levels, without personal offsets; chances are in percent.
/// </summary>
internal sealed class ShareRules
{
    internal bool Enabled = true;
    internal int Guaranteed = 5;
    internal int Maximum;
    internal double Start = 90;
    internal double Drop = 5;
    internal double Minimum;
    internal ChanceMode Mode = ChanceMode.Linear;
    internal JoinMode Join = JoinMode.GarantieUndZufall;
    internal string Bands = "21=90;31=50;41=0";

    internal ShareRules Copy() => (ShareRules)MemberwiseClone();

    /// <summary>
    /// The chance, as a fraction, that the next level (regularLevel + 1) is granted. The maximum comes first, then the
    /// guarantee; linear mode drops from Start by Drop per level past the guarantee down to Minimum, band mode takes
    /// the last band whose level is at most the next level, and Start before the first band.
    /// </summary>
    internal double Chance(int regularLevel)
    {
        long next = (long)regularLevel + 1;
        if (Maximum > 0 && regularLevel >= Maximum) return 0;
        if (next <= Guaranteed) return 1;
        double percent = Start;
        if (Mode == ChanceMode.Linear) percent = Math.Max(Minimum, Start - Drop * (next - Guaranteed - 1));
        else foreach ((int level, double value) in ParseBands(Bands)) if (level <= next) percent = value;
        return Math.Clamp(percent / 100, 0, 1);
    }

    internal void Validate()
    {
        if (Guaranteed < 0 || Guaranteed > 10000 || Maximum < 0 || Maximum > 10000 || Maximum != 0 && Maximum < Guaranteed)
            throw new ArgumentException(L.T("Grenzen: 0–10000; Maximum 0 = unbegrenzt, sonst mindestens Garantiegrenze."));
        // The negated range test also refuses NaN.
        if (!(Start >= 0 && Start <= 100 && Drop >= 0 && Drop <= 100 && Minimum >= 0 && Minimum <= 100) || Minimum > Start)
            throw new ArgumentException(L.T("Chancen: 0–100 %, Mindestchance höchstens Startchance."));
        ParseBands(Bands);
    }

    /// <summary>
    /// "level=percent" pairs joined by ";", levels rising, percents 0–100. Empty gives no bands.
    /// </summary>
    private static List<(int Level, double Percent)> ParseBands(string bands)
    {
        var result = new List<(int Level, double Percent)>();
        foreach (string band in (bands ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] pair = band.Split('=', StringSplitOptions.TrimEntries);
            if (pair.Length != 2 || !int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
                || !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double percent)
                || !(percent >= 0 && percent <= 100) || result.Count > 0 && level <= result[^1].Level)
                throw new ArgumentException(L.T("Bereiche z. B. 21=90;31=50;41=0. Zahlen links sind die nächsten Upgrade-Stufen."));
            result.Add((level, percent));
        }
        return result;
    }
}

/// <summary>
/// The nine settings of one upgrade type in the config section "Upgrade &lt;key&gt;", with the NM default of that type.
/// </summary>
internal sealed class RuleConfig
{
    private readonly ConfigEntry<bool> enabled;
    private readonly ConfigEntry<int> guaranteed, maximum;
    private readonly ConfigEntry<double> start, drop, minimum;
    private readonly ConfigEntry<ChanceMode> mode;
    private readonly ConfigEntry<JoinMode> join;
    private readonly ConfigEntry<string> bands;

    internal RuleConfig(ConfigFile config, string key)
    {
        string section = "Upgrade " + key;
        ShareRules defaults = DefaultRules.For(key);
        enabled = config.Bind(section, "Teilen", defaults.Enabled, L.Help("Jeder andere Spieler erhält bei Erfolg genau eine Stufe. Käufer bekommt das Original immer."));
        guaranteed = config.Bind(section, "GarantiertBis", defaults.Guaranteed, L.Help("Regulärer eigener Stand ohne private Offsets."));
        maximum = config.Bind(section, "Maximum", defaults.Maximum, L.Help("Maximaler regulärer Stand durch Teilen; 0 = unbegrenzt. Selbst benutzte Upgrades bleiben frei."));
        start = config.Bind(section, "Startchance", defaults.Start, L.Help("Chance für die erste Stufe nach Garantie."));
        drop = config.Bind(section, "Abnahme", defaults.Drop, L.Help("Prozentpunkte je erfolgreich erreichter regulärer Stufe; Fehlschläge senken die Chance nicht."));
        minimum = config.Bind(section, "Mindestchance", defaults.Minimum, L.Help("Untergrenze für lineare Abnahme."));
        mode = config.Bind(section, "Chancenmodus", defaults.Mode, L.Help("Linear oder feste Bereiche."));
        join = config.Bind(section, "LateJoin", defaults.Join, L.Help("Aus / Garantie / GarantieUndZufall / Durchschnitt."));
        bands = config.Bind(section, "Bereiche", defaults.Bands, L.Help("Nächste Stufe=Chance in Prozent. Vor dem ersten Bereich gilt Startchance. Garantie hat Vorrang."));
    }

    /// <summary>
    /// A stored rule that breaks the limits throws its Validate message.
    /// </summary>
    internal ShareRules Read()
    {
        var rules = new ShareRules
        {
            Enabled = enabled.Value, Guaranteed = guaranteed.Value, Maximum = maximum.Value, Start = start.Value, Drop = drop.Value,
            Minimum = minimum.Value, Mode = mode.Value, Join = join.Value, Bands = bands.Value
        };
        rules.Validate();
        return rules;
    }

    internal void Write(ShareRules rules)
    {
        enabled.Value = rules.Enabled; guaranteed.Value = rules.Guaranteed; maximum.Value = rules.Maximum;
        start.Value = rules.Start; drop.Value = rules.Drop; minimum.Value = rules.Minimum;
        mode.Value = rules.Mode; join.Value = rules.Join; bands.Value = rules.Bands;
    }
}

/// <summary>
/// Reads the upgrade keys of the sections already stored in the config file, so that rules of mod upgrades are listed
/// before their mod registers them: the config file enumerates only bound entries.
/// </summary>
internal static class StoredUpgradeKeys
{
    private const int MaxBytes = 1_000_000;

    internal static string[] Read(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists) return [];
        if (file.Length > MaxBytes) throw new InvalidDataException(L.T("Upgrade-Konfiguration ist unerwartet groß."));
        // "[Upgrade " is 9 characters: "[Upgrade playerUpgradeX]" gives "playerUpgradeX".
        return File.ReadLines(path).Select(line => line.Trim())
            .Where(line => line.StartsWith("[Upgrade playerUpgrade", StringComparison.Ordinal) && line.EndsWith(']'))
            .Select(line => line[9..^1]).Distinct().ToArray();
    }
}

/*
 * Draws the upgrade-share panel with Unity IMGUI, and Draw runs once for each GUI pass. A non-host
 * client in a Photon room sees only its own history. A host, or anyone outside a room, gets player
 * statistics, distribution status and toggles, the preset button, a searchable list of upgrade
 * types, and an editor for the selected type's rule. The editor works on a draft that persists
 * across frames, along with text buffers keyed by label. Toggles change the draft at once, while
 * numeric fields are parsed into it only when saving. DrawCatchUp adds a per-save correction of
 * the late-join catch-up total for the selected type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Nightmare.REPO.Core;
using Nightmare.REPO.Localization;
using Photon.Pun;
using UnityEngine;

namespace Nightmare.REPO.UpgradeShare
{
    internal sealed class Panel
    {
        private readonly Plugin plugin;
        private Vector2 scroll;
        private Vector2 typeScroll;
        private string search = "";
        private string selected = "";
        private string historyPlayer = "";
        private ShareRules draft;
        private LocalText presetMessage = "";
        private LocalText message = "";
        private string catchUpType = "";
        private string catchUpInput = "";
        private LocalText catchUpMessage = "";
        private ShareLedger catchUpLedger;
        /// <summary>
        /// Raw field text keyed by the untranslated label. It is cleared whenever the draft is
        /// replaced, so fields re-seed from the new values.
        /// </summary>
        private readonly Dictionary<string, string> numbers = new Dictionary<string, string>();

        internal Panel(Plugin plugin) { this.plugin = plugin; }

        /// <summary>
        /// Seeds the buffer only on first use, so the initial value is ignored on later frames and
        /// typed text survives. The returned text is not used by callers, and values are read later
        /// through Read.
        /// </summary>
        private string Number(AddonUi ui, string label, double initial)
        {
            if (!numbers.ContainsKey(label))
                numbers[label] = initial.ToString(CultureInfo.InvariantCulture);
            GUILayout.BeginHorizontal();
            // Only the displayed label is translated. The buffer key stays the untranslated
            // string, which Read and Integer must pass exactly.
            GUILayout.Label(L.T(label), ui.Body, GUILayout.Width(370));
            numbers[label] = GUILayout.TextField(numbers[label], 12, ui.TextField);
            GUILayout.EndHorizontal();
            return numbers[label];
        }

        private double Read(string label)
        {
            // Swapping a comma for a dot makes "12,5" parse as 12.5. Bad text throws, and the save
            // handler turns that into the shown message.
            return double.Parse(numbers[label].Replace(',', '.'), CultureInfo.InvariantCulture);
        }

        private int Integer(string label)
        {
            double value = Read(label);
            // NaN needs its own check because all comparisons with it are false. For example, 3
            // passes, while 3.5, -1 and 10001 throw. Infinities fail the range checks.
            if (double.IsNaN(value) || value != Math.Truncate(value) || value < 0 || value > 10000)
                throw new ArgumentException("Ganze Zahl von 0–10000 benötigt: " + label);
            return (int)value;
        }

        internal void Draw(AddonUi ui)
        {
            // The try/finally keeps Begin/EndScrollView balanced, including on the early return
            // for non-hosts and on exceptions.
            scroll = GUILayout.BeginScrollView(scroll);
            try
            {
            GUILayout.Label("UPGRADE SHARE", ui.Title);
            GUILayout.Label(L.T("STATISTIK & REGELN"), ui.Heading);
            if (!GameBridge.Ready)
                GUILayout.Label(L.T("Vorab-Konfiguration für deine eigenen Host-Runden. Speichern verändert keine fremde Lobby und vergibt jetzt keine Upgrades."), ui.Notice);
            if (GUILayout.Button((plugin.HistoryToasts.Value ? "✓ " : "○ ") + L.T("Erhaltene Upgrades kurz einblenden"), ui.Button))
                plugin.HistoryToasts.Value = !plugin.HistoryToasts.Value;
            if (plugin.HistoryConnection.Length > 0) GUILayout.Label(plugin.HistoryConnection, ui.Notice);

            // A non-host client gets a read-only view of its own history and nothing else. The
            // finally block still closes the scroll view.
            if (PhotonNetwork.InRoom && !GameBridge.Host)
            {
                GUILayout.Label(L.T("Der Host erfasst und verteilt. Hier siehst du deine eigenen Herkunftsdaten und seine Regeln."), ui.Small);
                UpgradeHistoryView.Draw(ui, GameBridge.LocalId, true);
                return;
            }

            // Before the game is ready, no player buttons are drawn.
            Dictionary<string, PlayerAvatar> players = GameBridge.Ready ? GameBridge.Players() : new Dictionary<string, PlayerAvatar>();
            // If the chosen player is gone (or none is chosen yet), the view falls back to the
            // local player.
            if (!players.ContainsKey(historyPlayer)) historyPlayer = GameBridge.LocalId;
            foreach (KeyValuePair<string, PlayerAvatar> pair in players)
                if (GUILayout.Button(L.T("Statistik: ") + SemiFunc.PlayerGetName(pair.Value), historyPlayer == pair.Key ? ui.Selected : ui.Button)) historyPlayer = pair.Key;
            UpgradeHistoryView.Draw(ui, historyPlayer, false);
            GUILayout.Space(15);
            GUILayout.Label(L.T("VERTEILUNG VERWALTEN"), ui.Heading);
            // The status uses the danger style only while a fault text is present.
            GUILayout.Label(plugin.Status, plugin.Fault.Length == 0 ? ui.Notice : ui.Danger);
            foreach (KeyValuePair<string, string> pair in plugin.JoinStatus)
            {
                PlayerAvatar player = SemiFunc.PlayerAvatarGetFromSteamID(pair.Key);
                // If no avatar is found for the id, the raw id is shown.
                GUILayout.Label((player ? SemiFunc.PlayerGetName(player) : pair.Key) + ": " + pair.Value, ui.Small);
            }
            if (plugin.Fault.Length > 0 && GUILayout.Button(L.T("Nach Korrektur erneut prüfen (keine Wiederholung alter Vergaben)"), ui.Button))
                plugin.RetryAfterCorrection();
            if (GUILayout.Button((plugin.Active.Value ? "✓ " : "○ ") + L.T("Verteilung aktiv"), ui.Button))
                plugin.Active.Value = !plugin.Active.Value;
            GUILayout.Label(L.T("NM-Vorgaben: 33 individuell festgelegte Upgrade-Regeln. Neue Config-Einträge nutzen diese Werte automatisch. Bestehende Einstellungen bleiben erhalten; der folgende Knopf ersetzt bewusst die 33 bekannten Regeln. Unbekannte Mod-Typen bleiben unverändert."), ui.Small);
            if (GUILayout.Button(L.T("33 NM-Vorgaben übernehmen (bestehende Regeln ersetzen)"), ui.Button))
            {
                try
                {
                    plugin.ApplyNmDefaults();
                    // Clearing the buffers and re-reading the selected rule makes the open editor
                    // show the newly applied defaults instead of stale text.
                    numbers.Clear();
                    RuleConfig selectedRule;
                    if (selected.Length > 0 && plugin.Rules.TryGetValue(selected, out selectedRule)) draft = selectedRule.Read();
                    presetMessage = L.Capture(() => L.T("NM-Vorgaben gespeichert. Gilt für neue Verteilungen und künftiges Nachholen. Vorherige Config: .before-nm-defaults.bak"));
                }
                catch (Exception exception)
                {
                    presetMessage = L.Capture(() => L.T("Übernahme nicht vollständig abgeschlossen: ") + exception.Message);
                }
            }
            if (presetMessage.Length > 0) GUILayout.Label(presetMessage, ui.Notice);
            GUILayout.Label(L.T("Käufer: Original garantiert. Andere: je ein Upgrade bei Erfolg. Chancen und Limits zählen reguläre Stufen ohne bekannte persönliche Offsets. REPOLib-Mod-Upgrades benötigen ihre Originalmods auch beim Empfänger."), ui.Body);
            GUILayout.Label(L.T("Alte Spielstände: Frühere Käufe sind unbekannt. Bei fehlender Historie kannst du unten den Late-Join-Nachholstand pro Upgrade und Spielstand korrigieren. Durchschnitt nutzt vorhandene reguläre Stände. Unbekannte Änderungen fremder Mods können nicht automatisch als private Offsets erkannt werden."), ui.Small);
            GUILayout.Label(L.T("Suche nach Upgrade"), ui.Small);
            search = GUILayout.TextField(search, 100, ui.TextField);
            typeScroll = GUILayout.BeginScrollView(typeScroll, GUILayout.Height(185));
            // The search matches name and key joined together, ignoring case. An empty search
            // matches every type because IndexOf of "" is 0.
            foreach (UpgradeType type in plugin.Types.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Where(t => (t.Name + t.Key).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                string label = type.Name + " · " + (type.Native ? L.T("Spiel") : type.RepoObject != null ? "REPOLib" : L.T("Fremdmod / nur Tracking"));
                if (type.Problem.Length > 0) label += L.T(" · Hinweis");
                if (GUILayout.Button(label, selected == type.Key ? ui.Selected : ui.Button))
                {
                    selected = type.Key;
                    numbers.Clear();
                    // If reading the stored rule throws, a blank draft is used and the message
                    // asks for valid values to be saved.
                    try { draft = plugin.Rules[selected].Read(); message = ""; }
                    catch (Exception exception) { draft = new ShareRules(); message = L.Capture(() => L.T("Ungültige gespeicherte Regel: ") + exception.Message + L.T(" Neue gültige Werte speichern.")); }
                }
            }
            GUILayout.EndScrollView();
            if (plugin.Types.Count == 0)
                GUILayout.Label(L.T("Standard-Upgrades sind vorab einstellbar. Mod-Upgrades erscheinen nach Registrierung oder aus bereits gespeicherten Regeln."), ui.Small);

            UpgradeType currentType;
            // The editor appears only while a draft exists and the selected type is still
            // registered.
            if (draft != null && plugin.Types.TryGetValue(selected, out currentType))
            {
                GUILayout.Space(15); GUILayout.Label(currentType.Name, ui.Heading); GUILayout.Label(currentType.Key, ui.Small);
                if (currentType.Problem.Length > 0) GUILayout.Label(L.T(currentType.Problem), ui.Notice); else GUILayout.Label(L.T("Vergabe unterstützt · ") + (currentType.Native ? L.T("Spiel-Upgrade") : L.T("REPOLib; Verwendung wird am registrierten Gegenstand und der bestätigten Stufenänderung erkannt.")), ui.Small);
                if (GUILayout.Button(L.T("NM-Standard für dieses Upgrade in den Entwurf laden"), ui.Button))
                {
                    // The default goes only into the draft, and nothing is written until the save
                    // button is used.
                    draft = DefaultRules.For(selected);
                    numbers.Clear();
                    message = L.Capture(() => L.T("Vorgabe geladen. Zum Übernehmen die Regel unten speichern."));
                }
                if (GUILayout.Button((draft.Enabled ? "✓ " : "○ ") + L.T("Dieses Upgrade teilen"), ui.Button)) draft.Enabled = !draft.Enabled;
                // These calls seed the fields from the draft. The typed values reach the draft
                // only in the save handler below.
                Number(ui, "Garantiert bis reguläre Stufe", draft.Guaranteed);
                Number(ui, "Teilungs-Maximum (0 = unbegrenzt)", draft.Maximum);
                if (GUILayout.Button(L.T("Chancenmodus: ") + L.T(draft.Mode.ToString()), ui.Button)) draft.Mode = draft.Mode == ChanceMode.Linear ? ChanceMode.Bereiche : ChanceMode.Linear;
                Number(ui, "Startchance in %", draft.Start);
                Number(ui, "Abnahme in Prozentpunkten pro Stufe", draft.Drop);
                Number(ui, "Mindestchance in %", draft.Minimum);
                // The bands text exists only in band mode and is written straight into the draft
                // every frame.
                if (draft.Mode == ChanceMode.Bereiche)
                {
                    GUILayout.Label(L.T("Nächste Stufe=Chance; z. B. 21=90;31=50;41=0"), ui.Small);
                    draft.Bands = GUILayout.TextField(draft.Bands, 500, ui.TextField);
                }
                // Steps through the four join modes, with the value after 3 wrapping to 0.
                if (GUILayout.Button("Late Join: " + L.T(draft.Join.ToString()) + L.T(" (klicken zum Wechseln)"), ui.Button)) draft.Join = (JoinMode)(((int)draft.Join + 1) % 4);
                GUILayout.Label(L.T("Aus · Garantie · Garantie plus individuelle Zufallswürfe · Durchschnitt vorhandener Spieler (abgerundet). Wiederbeitritt würfelt bereits abgearbeitete Ereignisse nicht erneut."), ui.Small);
                if (GUILayout.Button(L.T("Regel für dieses Upgrade speichern"), ui.Button))
                {
                    try
                    {
                        // Any parse, range or Validate error skips Write and Config.Save and shows
                        // the exception text. Fields assigned before the failure stay changed in
                        // the draft.
                        draft.Guaranteed = Integer("Garantiert bis reguläre Stufe");
                        draft.Maximum = Integer("Teilungs-Maximum (0 = unbegrenzt)");
                        draft.Start = Read("Startchance in %"); draft.Drop = Read("Abnahme in Prozentpunkten pro Stufe"); draft.Minimum = Read("Mindestchance in %");
                        // Validate runs before Write, so a rejected rule never reaches the config
                        // entry or the saved file.
                        draft.Validate(); plugin.Rules[selected].Write(draft); plugin.Config.Save();
                        message = L.Capture(() => L.T("Gespeichert. Gilt für neue Verteilungen und künftiges Nachholen."));
                    }
                    catch (Exception exception) { message = exception.Message; }
                }
                GUILayout.Label(message, ui.Notice);
                if (GameBridge.Ready && plugin.Ledger != null)
                {
                    GUILayout.Label(L.T("Spieler · regulär + Offset = Gesamt · nächste Chance"), ui.Heading);
                    ShareRules current = null;
                    // The table uses the saved rule, not the draft, so it shows what distribution
                    // applies now. A read failure leaves it null and shows the not-ready text.
                    try { current = plugin.Rules[selected].Read(); } catch { }
                    foreach (KeyValuePair<string, PlayerAvatar> pair in GameBridge.Players())
                    {
                        int normal; bool personal;
                        bool known = plugin.Normal(currentType, pair.Key, out normal, out personal);
                        // For example, regular 3, offset 2, total 5 and Chance(3) = 0.455 give "3
                        // + (2) = 5 · 45.5 %".
                        string state = known && current != null
                            ? normal + " + (" + plugin.Ledger.Get(selected, pair.Key, "offset") + ") = " + currentType.Count(pair.Key) + " · " + (current.Chance(normal) * 100).ToString("0.#") + " %"
                            : L.T("Offset-Anbindung noch nicht bereit.");
                        GUILayout.Label(SemiFunc.PlayerGetName(pair.Value) + ": " + state, ui.Body);
                        string status;
                        if (plugin.JoinStatus.TryGetValue(pair.Key, out status)) GUILayout.Label(L.T("  Verteilung wartet: ") + status, ui.Notice);
                    }
                    GUILayout.Label(L.T("Seit NM-Tracking verwendete Gegenstände dieses Typs: ") + plugin.Ledger.Events(selected), ui.Small);
                    DrawCatchUp(ui);
                }
            }
            GUILayout.Space(15); GUILayout.Label(L.T("Letzte Verteilungen / Käufe"), ui.Heading);
            // Shows up to 12 history lines, newest first.
            foreach (LocalText line in Enumerable.Reverse(plugin.History).Take(12)) GUILayout.Label(line, ui.Small);
            }
            finally { GUILayout.EndScrollView(); }
        }

        private void DrawCatchUp(AddonUi ui)
        {
            ShareLedger ledger = plugin.Ledger;
            if (ledger == null) return;
            // Persistente typ-/ledger-gebundene Arbeitskopie statt Zahl jedes Frames aus der Mod zurückzulesen.
            if (!ReferenceEquals(catchUpLedger, ledger) || catchUpType != selected)
            {
                // A different ledger instance counts as a change even when the type is the same,
                // so the input is re-seeded from that ledger's total.
                catchUpLedger = ledger;
                catchUpType = selected;
                catchUpInput = ledger.CatchUpTotal(selected).ToString(CultureInfo.InvariantCulture);
                catchUpMessage = "";
            }
            GUILayout.Space(12);
            GUILayout.Label(L.T("LATE-JOIN-NACHHOLSTAND · DIESER SPIELSTAND"), ui.Heading);
            // The current total is read fresh each frame, separate from the edit buffer.
            GUILayout.Label(L.T("Aktuell: ") + ledger.CatchUpTotal(selected) + (ledger.HasCatchUpCorrection(selected) ? L.T(" · manuell korrigierte Basis") : L.T(" · automatische Zählung")), ui.Body);
            GUILayout.Label(L.T("Gesamtzahl der Nachholversuche, keine zusätzlichen garantierten Stufen. Beispiel: Nachholstand 15 und Garantie 10 ergeben bei einem neuen Spieler mit 0 regulären Stufen 10 sichere Stufen und 5 weitere Chancen. Dafür Late Join auf GarantieUndZufall stellen und die Regel speichern. Chance, Teilungs-Maximum und persönliche Offsets gelten weiter."), ui.Small);
            // Without permission the current value stays visible, but the input and buttons are
            // hidden.
            if (!plugin.CanCorrectCatchUp) { GUILayout.Label(L.T("Korrektur erst als Host bei fertig geladenem Spielstand und fehlerfreier Verteilung möglich."), ui.Notice); return; }
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Nachholstand gesamt (0–10000)"), ui.Body, GUILayout.Width(370));
            catchUpInput = GUILayout.TextField(catchUpInput, 12, ui.TextField);
            GUILayout.EndHorizontal();
            if (GUILayout.Button(L.T("Nachholstand für diesen Spielstand übernehmen"), ui.Button))
            {
                try
                {
                    int value;
                    // Parsing here is strict: unlike Read, a comma is not converted, and only
                    // whole numbers from 0 to 10000 pass.
                    if (!int.TryParse(catchUpInput, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0 || value > 10000) throw new ArgumentException(L.T("Bitte eine ganze Zahl von 0–10000 eingeben."));
                    plugin.CorrectCatchUp(selected, ledger, value);
                    catchUpMessage = L.Capture(() => L.T("Übernommen. Gilt für kommende Nachholvorgänge; wird mit der nächsten Spielspeicherung dauerhaft gespeichert."));
                }
                catch (Exception exception) { catchUpMessage = exception.Message; }
            }
            if (ledger.HasCatchUpCorrection(selected) && GUILayout.Button(L.T("Wieder nur tatsächlich erfasste Käufe zählen"), ui.Button))
            {
                try
                {
                    // Passing null removes the manual correction and goes back to the automatic
                    // count.
                    plugin.CorrectCatchUp(selected, ledger, null);
                    // Re-seeds the input so it shows the automatic total after the reset.
                    catchUpInput = ledger.CatchUpTotal(selected).ToString(CultureInfo.InvariantCulture);
                    catchUpMessage = L.Capture(() => L.T("Automatische Zählung aktiv. Bereits erledigte Chancen bleiben erledigt; keine Stufen werden entzogen."));
                }
                catch (Exception exception) { catchUpMessage = exception.Message; }
            }
            GUILayout.Label(L.T("Echte Käufe erhöhen den Nachholstand danach automatisch. Bereits fertig beigetretene Spieler bekommen durch die Korrektur nichts erneut. Laden neue Spieler noch, nutzen sie den korrigierten Stand nach der Wartezeit. Erledigte Chancen werden beim Wiederbeitritt oder erneuten Ändern nicht wiederholt. Kaufzähler und vorhandene Upgrade-Stufen bleiben unverändert."), ui.Small);
            // Success text or the exception message from either button.
            if (catchUpMessage.Length > 0) GUILayout.Label(catchUpMessage, ui.Notice);
        }
    }
}

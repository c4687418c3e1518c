/*
 * Provides German-first UI text with English translations. Every string in the code is written in
 * German and serves as the lookup key into a fixed German-to-English table. The active language
 * comes from a per-thread override when one is set, and otherwise from CoreApi.Language; only the
 * code "de" gives German, and any other code gives English. T translates immediately, Describe
 * defers translation into provider delegates, and Capture renders a text once per language into a
 * LocalText that picks its variant each time it becomes a string. Text with no translation falls
 * back to the German original instead of failing.
 */
using System;
using System.Collections.Generic;
using Nightmare.REPO.Core;
namespace Nightmare.REPO.Localization {
    /// <summary>
    /// Every member reads Language at call time. A string produced by T is therefore fixed to the
    /// language active when it was built, unless it is produced through Describe's providers or
    /// wrapped in a LocalText.
    /// </summary>
    internal static class L {
        /// <summary>
        /// Per-thread language override that only Capture sets. Because it is ThreadStatic, each
        /// thread has its own value, starting as null, so a Capture running on one thread does not
        /// change what another thread renders at the same time.
        /// </summary>
        [ThreadStatic] static string captureLanguage;
        /// <summary>
        /// A null override falls through to the configured language. Inside Capture this returns
        /// "de" or "en", whatever the configured setting is.
        /// </summary>
        internal static string Language => captureLanguage ?? CoreApi.Language;
        /// <summary>
        /// The comparison is exact and case-sensitive. "de" returns the German argument unchanged,
        /// while "DE", "de-DE" or any other code goes through the English table. Example:
        /// T("Spiel") yields "Spiel" under "de" and "Game" under "en" or "fr".
        /// </summary>
        internal static string T(string german) => Language=="de" ? german : English(german);
        /// <summary>
        /// The lookup uses the ordinal dictionary, so the argument must match the German key
        /// character for character, including leading spaces and trailing punctuation such as in "
        /// s Wartezeit". A missing key or a stored null returns the German text itself, so new
        /// strings appear in German rather than throwing. A null argument reaches TryGetValue,
        /// which throws for a null key.
        /// </summary>
        internal static string English(string german) => Translations.TryGetValue(german, out var value) && value!=null ? value : german;
        /// <summary>
        /// Always shows both languages, whatever the active one is: the German line first, then the
        /// English line. When no translation exists, both lines carry the same German text.
        /// </summary>
        internal static string Help(string german) => "DE: "+german+"\nEN: "+English(german);
        /// <summary>
        /// Calls render twice, first with the override set to "de" and then to "en". For the two
        /// results to differ, render must build its text through T, English or Language, and it
        /// must tolerate running twice. The previous override is saved and restored in finally, so
        /// nested captures and exceptions thrown by render leave the thread's language as it was.
        /// Such an exception propagates, and no LocalText is returned.
        /// </summary>
        internal static LocalText Capture(Func<string> render) {var old=captureLanguage;try{captureLanguage="de";var de=render();captureLanguage="en";var en=render();return new LocalText(de,en);}finally{captureLanguage=old;}}
        /// <summary>
        /// Mutates the given definition and returns the same instance for chaining. Both providers
        /// are closures that call T on each invocation, so the name and description follow later
        /// language changes instead of being fixed at registration. For that reason name and
        /// description must be passed as the German keys.
        /// </summary>
        internal static AddonDefinition Describe(AddonDefinition definition,string name,string description){definition.NameProvider=()=>T(name);definition.DescriptionProvider=()=>T(description);return definition;}
        /// <summary>
        /// Table from the exact German source text to its English form, compared ordinally. Entries
        /// such as " · Maximum " or " s Wartezeit" keep their surrounding spaces as part of the
        /// key, so a caller must pass exactly that spacing to get the translation. The initializer
        /// uses indexer assignment, so a key listed twice keeps the later value instead of
        /// throwing. Garantie and GarantieUndZufall match the JoinMode member names used in
        /// DefaultRules, so those mode labels can be translated too.
        /// </summary>
        internal static readonly Dictionary<string,string> Translations=new(StringComparer.Ordinal){
        ["Charakter wird geladen."]="Character is loading.",
        ["Wartet auf abgeschlossene Ladeanimation."]="Waiting for the loading animation to finish.",
        ["Spielerverbindung noch nicht bereit."]="Player connection is not ready yet.",
        ["Erkannt / getrackt; noch keine geprüfte Vergabe-Anbindung."]="Detected / tracked; no verified grant integration yet.",
        ["REPOLib SetLevel fehlt."]="REPOLib SetLevel is missing.",
        ["More Upgrades: eigene Team-/Host-Synchronisierung ausschalten, damit NM verteilen kann."]="More Upgrades: disable its team/host synchronization so NM can distribute upgrades.",
        ["Upgrade-Vergabe nicht verfügbar."]="Upgrade distribution is unavailable.",
        ["Spiel-Netzwerk nicht bereit."]="Game network is not ready.",
        ["Unbekannte Upgrade-Routine."]="Unknown upgrade routine.",
        ["Vergabe lokal nicht bestätigt; keine automatische Wiederholung."]="Grant not confirmed locally; no automatic retry.",
        ["Zu viele Upgrade-Typen für die Statistikübertragung (max. 128)."]="Too many upgrade types for statistics transfer (max. 128).",
        ["Statistik zu groß für die Übertragung."]="Statistics are too large to transmit.",
        ["Statistiktext zu lang."]="Statistics text is too long.",
        ["Vom aktuellen Host · Erfassung seit NM-Statistikbeginn"]="From the current host · recorded since NM statistics started",
        ["Host-Meldung vor "]="Host report received ",
        [" s · seit NM-Statistikbeginn"]=" s ago · since NM statistics started",
        ["Late-Join-Status nicht lesbar; Vergabe wartet."]="Cannot read late-join status; distribution is waiting.",
        ["Unbekannt"]="Unknown",
        ["Late-Join-Status vorübergehend nicht verfügbar."]="Late-join status is temporarily unavailable.",
        ["Ungültige alte Offset-Datei."]="Invalid legacy offset file.",
        ["Ganze Zahl von 0–10000 benötigt: "]="An integer from 0–10000 is required: ",
        ["STATISTIK & REGELN"]="STATISTICS & RULES",
        ["Vorab-Konfiguration für deine eigenen Host-Runden. Speichern verändert keine fremde Lobby und vergibt jetzt keine Upgrades."]="Preconfigure your own hosted games. Saving does not change someone else's lobby or grant upgrades now.",
        ["Erhaltene Upgrades kurz einblenden"]="Briefly show received upgrades",
        ["Der Host erfasst und verteilt. Hier siehst du deine eigenen Herkunftsdaten und seine Regeln."]="The host tracks and distributes upgrades. Your own upgrade history and the host's rules appear here.",
        ["Statistik: "]="Statistics: ",
        ["VERTEILUNG VERWALTEN"]="MANAGE DISTRIBUTION",
        ["Nach Korrektur erneut prüfen (keine Wiederholung alter Vergaben)"]="Check again after correcting the issue (do not repeat previous grants)",
        ["Verteilung aktiv"]="Distribution enabled",
        ["NM-Vorgaben: 33 individuell festgelegte Upgrade-Regeln. Neue Config-Einträge nutzen diese Werte automatisch. Bestehende Einstellungen bleiben erhalten; der folgende Knopf ersetzt bewusst die 33 bekannten Regeln. Unbekannte Mod-Typen bleiben unverändert."]="NM defaults: 33 individually configured upgrade rules. New config entries use these values automatically. Existing settings are retained; the button below explicitly replaces the 33 known rules. Unknown mod types remain unchanged.",
        ["33 NM-Vorgaben übernehmen (bestehende Regeln ersetzen)"]="Apply 33 NM defaults (replace existing rules)",
        ["NM-Vorgaben gespeichert. Gilt für neue Verteilungen und künftiges Nachholen. Vorherige Config: .before-nm-defaults.bak"]="NM defaults saved. Applies to new distributions and future catch-up. Previous config: .before-nm-defaults.bak",
        ["Übernahme nicht vollständig abgeschlossen: "]="Could not finish applying defaults: ",
        ["Käufer: Original garantiert. Andere: je ein Upgrade bei Erfolg. Chancen und Limits zählen reguläre Stufen ohne bekannte persönliche Offsets. REPOLib-Mod-Upgrades benötigen ihre Originalmods auch beim Empfänger."]="Buyer: original upgrade guaranteed. Others: one upgrade per successful roll. Chances and limits count regular levels, excluding known personal offsets. Recipients need the original mods for REPOLib mod upgrades.",
        ["Alte Spielstände: Frühere Käufe sind unbekannt. Bei fehlender Historie kannst du unten den Late-Join-Nachholstand pro Upgrade und Spielstand korrigieren. Durchschnitt nutzt vorhandene reguläre Stände. Unbekannte Änderungen fremder Mods können nicht automatisch als private Offsets erkannt werden."]="Old saves: previous purchases are unknown. If history is missing, correct the late-join catch-up total for each upgrade and save below. Average uses existing regular levels. Changes from other mods cannot automatically be identified as private offsets.",
        ["Suche nach Upgrade"]="Search upgrades",
        ["Spiel"]="Game",
        ["Fremdmod / nur Tracking"]="Other mod / tracking only",
        [" · Hinweis"]=" · Notice",
        ["Ungültige gespeicherte Regel: "]="Invalid saved rule: ",
        [" Neue gültige Werte speichern."]=" Save new valid values.",
        ["Standard-Upgrades sind vorab einstellbar. Mod-Upgrades erscheinen nach Registrierung oder aus bereits gespeicherten Regeln."]="Standard upgrades can be configured in advance. Mod upgrades appear after registration or from previously saved rules.",
        ["Vergabe unterstützt · "]="Grant supported · ",
        ["Spiel-Upgrade"]="Game upgrade",
        ["REPOLib; Verwendung wird am registrierten Gegenstand und der bestätigten Stufenänderung erkannt."]="REPOLib; use is detected from the registered item and confirmed level change.",
        ["NM-Standard für dieses Upgrade in den Entwurf laden"]="Load the NM default for this upgrade into the draft",
        ["Vorgabe geladen. Zum Übernehmen die Regel unten speichern."]="Default loaded. Save the rule below to apply it.",
        ["Dieses Upgrade teilen"]="Share this upgrade",
        ["Garantiert bis reguläre Stufe"]="Guaranteed up to regular level",
        ["Teilungs-Maximum (0 = unbegrenzt)"]="Sharing maximum (0 = unlimited)",
        ["Chancenmodus: "]="Chance mode: ",
        ["Startchance in %"]="Starting chance in %",
        ["Abnahme in Prozentpunkten pro Stufe"]="Decrease in percentage points per level",
        ["Mindestchance in %"]="Minimum chance in %",
        ["Nächste Stufe=Chance; z. B. 21=90;31=50;41=0"]="Next level=chance; e.g. 21=90;31=50;41=0",
        [" (klicken zum Wechseln)"]=" (click to change)",
        ["Aus · Garantie · Garantie plus individuelle Zufallswürfe · Durchschnitt vorhandener Spieler (abgerundet). Wiederbeitritt würfelt bereits abgearbeitete Ereignisse nicht erneut."]="Off · Guarantee · Guarantee plus individual random rolls · Average of existing players (rounded down). Rejoining does not reroll processed events.",
        ["Regel für dieses Upgrade speichern"]="Save rule for this upgrade",
        ["Gespeichert. Gilt für neue Verteilungen und künftiges Nachholen."]="Saved. Applies to new distributions and future catch-up.",
        ["Spieler · regulär + Offset = Gesamt · nächste Chance"]="Players · regular + offset = total · next chance",
        ["Offset-Anbindung noch nicht bereit."]="Offset integration is not ready yet.",
        ["  Verteilung wartet: "]="  Distribution waiting: ",
        ["Seit NM-Tracking verwendete Gegenstände dieses Typs: "]="Items of this type used since NM tracking started: ",
        ["Letzte Verteilungen / Käufe"]="Recent distributions / purchases",
        ["LATE-JOIN-NACHHOLSTAND · DIESER SPIELSTAND"]="LATE-JOIN CATCH-UP TOTAL · THIS SAVE",
        ["Aktuell: "]="Current: ",
        [" · manuell korrigierte Basis"]=" · manually corrected baseline",
        [" · automatische Zählung"]=" · automatic count",
        ["Gesamtzahl der Nachholversuche, keine zusätzlichen garantierten Stufen. Beispiel: Nachholstand 15 und Garantie 10 ergeben bei einem neuen Spieler mit 0 regulären Stufen 10 sichere Stufen und 5 weitere Chancen. Dafür Late Join auf GarantieUndZufall stellen und die Regel speichern. Chance, Teilungs-Maximum und persönliche Offsets gelten weiter."]="Total number of catch-up attempts, not additional guaranteed levels. Example: a catch-up total of 15 and a guarantee of 10 give a new player with 0 regular levels 10 guaranteed levels and 5 additional chances. Set Late Join to GuaranteeAndRandom and save the rule. Chance, sharing maximum and personal offsets still apply.",
        ["Korrektur erst als Host bei fertig geladenem Spielstand und fehlerfreier Verteilung möglich."]="Correction requires you to host a fully loaded save with error-free distribution.",
        ["Nachholstand gesamt (0–10000)"]="Total catch-up attempts (0–10000)",
        ["Nachholstand für diesen Spielstand übernehmen"]="Apply catch-up total to this save",
        ["Bitte eine ganze Zahl von 0–10000 eingeben."]="Enter an integer from 0–10000.",
        ["Übernommen. Gilt für kommende Nachholvorgänge; wird mit der nächsten Spielspeicherung dauerhaft gespeichert."]="Applied to future catch-up; persisted with the next game save.",
        ["Wieder nur tatsächlich erfasste Käufe zählen"]="Return to counting only recorded purchases",
        ["Automatische Zählung aktiv. Bereits erledigte Chancen bleiben erledigt; keine Stufen werden entzogen."]="Automatic counting enabled. Processed chances stay processed; no levels are removed.",
        ["Echte Käufe erhöhen den Nachholstand danach automatisch. Bereits fertig beigetretene Spieler bekommen durch die Korrektur nichts erneut. Laden neue Spieler noch, nutzen sie den korrigierten Stand nach der Wartezeit. Erledigte Chancen werden beim Wiederbeitritt oder erneuten Ändern nicht wiederholt. Kaufzähler und vorhandene Upgrade-Stufen bleiben unverändert."]="Actual purchases automatically increase the catch-up total afterwards. Established players receive nothing again because of this correction. Players still loading use the corrected total after the waiting period. Processed chances are not repeated on rejoin or further edits. Purchase counters and existing upgrade levels remain unchanged.",
        ["Warte auf einen Spielstand."]="Waiting for a save.",
        ["Vorhandene Upgrade-Typen konnten nicht vorab gelesen werden: "]="Could not read existing upgrade types in advance: ",
        ["Upgrade-Verteilung als Host. Selbst benutzte Upgrades bleiben unverändert."]="Host upgrade distribution. Personally used upgrades remain unchanged.",
        ["Zusätzliche Sekunden nach vollständig bereitem Charakter und abgeschlossener Late-Join-Synchronisierung (1–30)."]="Additional seconds after the character is fully ready and late-join synchronization has finished (1–30).",
        ["Individuelle Chancen, Late-Join-Ausgleich und getrennte persönliche Offsets."]="Individual chances, late-join catch-up and separate personal offsets.",
        ["Nachholstand kann nur als Host im fertig geladenen aktuellen Spielstand gesetzt werden."]="The catch-up total can only be set by the host in the fully loaded current save.",
        [": Late-Join-Nachholstand "]=": late-join catch-up total ",
        [" (manuell korrigiert)."]=" (manually corrected).",
        [" (automatische Zählung)."]=" (automatic count).",
        ["Vorgaben können nur im Hauptmenü oder als Host übernommen werden."]="Defaults can only be applied in the main menu or as host.",
        ["Vorab-Konfiguration; Vergabe-Anbindung wird in der Runde geprüft."]="Preconfiguration; grant integration will be checked in the game.",
        ["Wartet auf fertig geladenen Spielstand."]="Waiting for the save to finish loading.",
        ["Nur der Host verteilt Upgrades."]="Only the host distributes upgrades.",
        ["Wartet auf Spieler-Identitäten."]="Waiting for player identities.",
        ["Charakter bereit · noch "]="Character ready · ",
        [" s Wartezeit"]=" s remaining",
        ["Wartet auf Offset-Anbindung / Ausgleich."]="Waiting for offset integration / catch-up.",
        ["SharedUpgradesPlus ist noch geladen. NM-Verteilung pausiert; alten Sharing-Mod entfernen."]="SharedUpgradesPlus is still loaded. NM distribution is paused; remove the old sharing mod.",
        ["Host aktiv · "]="Host active · ",
        [" Upgrade-Typen erkannt. "]=" upgrade types detected. ",
        ["Host-Tools verbunden."]="Host Tools connected.",
        ["Ohne Host-Tools; gespeicherte bekannte Offsets bleiben geschützt."]="Without Host Tools; saved known offsets remain protected.",
        ["Verteilung aus; Käufe werden weiter gezählt."]="Distribution disabled; purchases are still counted.",
        [": Gegenstand verbraucht, aber keine passende Mod-Vergabe bestätigt; nicht geteilt."]=": item consumed, but no matching mod grant was confirmed; not shared.",
        ["Geteilt"]="Shared",
        [": benutzt von "]=": used by ",
        ["; Ereignis "]="; event ",
        ["Statistikbasis noch nicht bereit."]="Statistics baseline is not ready yet.",
        ["Verteilung angehalten: "]="Distribution stopped: ",
        ["Prüfung wird wiederholt. Bereits abgearbeitete Vergaben bleiben abgeschlossen."]="Checking again. Previously processed grants remain completed.",
        ["Jeder andere Spieler erhält bei Erfolg genau eine Stufe. Käufer bekommt das Original immer."]="Each other player receives exactly one level on success. The buyer always receives the original.",
        ["Regulärer eigener Stand ohne private Offsets."]="Own regular level without private offsets.",
        ["Maximaler regulärer Stand durch Teilen; 0 = unbegrenzt. Selbst benutzte Upgrades bleiben frei."]="Maximum regular level from sharing; 0 = unlimited. Personally used upgrades remain unrestricted.",
        ["Chance für die erste Stufe nach Garantie."]="Chance for the first level after the guarantee.",
        ["Prozentpunkte je erfolgreich erreichter regulärer Stufe; Fehlschläge senken die Chance nicht."]="Percentage points per successfully reached regular level; failures do not reduce the chance.",
        ["Untergrenze für lineare Abnahme."]="Lower bound for the linear decrease.",
        ["Linear oder feste Bereiche."]="Linear or fixed bands.",
        ["Aus / Garantie / GarantieUndZufall / Durchschnitt."]="Aus = Off / Garantie = Guarantee / GarantieUndZufall = GuaranteeAndRandom / Durchschnitt = Average.",
        ["Nächste Stufe=Chance in Prozent. Vor dem ersten Bereich gilt Startchance. Garantie hat Vorrang."]="Next level=chance in percent. Starting chance applies before the first band. Guarantee takes priority.",
        ["Nachholstand: 0–10000."]="Catch-up total: 0–10000.",
        ["Grenzen: 0–10000; Maximum 0 = unbegrenzt, sonst mindestens Garantiegrenze."]="Limits: 0–10000; maximum 0 = unlimited, otherwise at least the guarantee threshold.",
        ["Chancen: 0–100 %, Mindestchance höchstens Startchance."]="Chances: 0–100%; minimum chance must not exceed starting chance.",
        ["Bereiche z. B. 21=90;31=50;41=0. Zahlen links sind die nächsten Upgrade-Stufen."]="Bands, e.g. 21=90;31=50;41=0. Numbers on the left are the next upgrade levels.",
        ["Kurze Meldung über neue geteilte / Late-Join-Upgrades für dich. Keine Meldung für bereits vorhandene Zähler."]="Brief notification of new shared / late-join upgrades for you. No notification for pre-existing counters.",
        ["Teilen an"]="Sharing enabled",
        ["Teilen pausiert/aus"]="Sharing paused/disabled",
        [" · Garantie bis "]=" · Guaranteed up to ",
        [" · Maximum "]=" · Maximum ",
        ["unbegrenzt"]="unlimited",
        ["Start "]="Start ",
        [" Prozentpunkte/Stufe, mindestens "]=" percentage points/level, minimum ",
        ["Bereiche "]="Bands ",
        ["Vom Host erfasst · seit NM-Statistikbeginn"]="Recorded by the host · since NM statistics started",
        [" durch Teilen"]=" from sharing",
        [" durch Late Join"]=" from late join",
        [" · weitere in deiner Statistik"]=" · more in your statistics",
        ["Statistikübertragung vorübergehend nicht verfügbar: "]="Statistics transfer is temporarily unavailable: ",
        ["Upgrade-Konfiguration ist unerwartet groß."]="Upgrade configuration is unexpectedly large.",
        ["Bereiche"]="Bands",
        ["Aus"]="Off",
        ["Garantie"]="Guarantee",
        ["GarantieUndZufall"]="GuaranteeAndRandom",
        ["Durchschnitt"]="Average",
        };
    }
    /// <summary>
    /// Holds a German and an English rendering and chooses between them on every ToString using
    /// L.Language. The same instance therefore displays differently inside and outside a Capture,
    /// or after the language setting changes. Length goes through ToString, so it follows the same
    /// choice and can differ between calls. Converting from a plain string stores that string as
    /// both variants, so the language switch has no effect. Converting to string resolves
    /// immediately and fixes whatever language is current at that moment.
    /// </summary>
    internal sealed class LocalText{readonly string de,en;internal LocalText(string german,string english){de=german;en=english;}internal int Length=>ToString().Length;public override string ToString()=>L.Language=="de"?de:en;public static implicit operator string(LocalText value)=>value.ToString();public static implicit operator LocalText(string value)=>new LocalText(value,value);}
}

/*
 * Supplies built-in sharing rules for known upgrade identifiers and a record describing one
 * upgrade type. DefaultRules maps 33 identifiers, the same count the localization texts name for
 * the NM defaults, to ShareRules presets. For returns the result of Copy on a matching preset, or
 * a default-constructed ShareRules for an unknown key. UpgradeType carries one upgrade's key,
 * display name, problem text, reflection handles and per-id counts.
 */
using System;using System.Collections.Generic;using System.Reflection;
namespace Nightmare.REPO.UpgradeShare {
 /// <summary>
 /// Identifiers that differ only by a space, such as "playerUpgradeExtra Life" and
 /// "playerUpgradeExtraLife", are separate entries under ordinal comparison and can carry different
 /// rules. Here the first uses JoinMode.Garantie and the second uses GarantieUndZufall.
 /// </summary>
 internal static class DefaultRules {
  /// <summary>
  /// Per the help texts in the localization table, Guaranteed is the regular level given without a
  /// roll, and Start is the chance for the first level after it. Drop is the percentage points
  /// subtracted per reached level, and Minimum is the floor for that decrease. Maximum caps
  /// sharing, where 0 means unlimited and any other value must be at least Guaranteed. Every preset
  /// here meets those limits; for example, Regeneration has Guaranteed 1 and Maximum 5. All presets
  /// use Linear mode and still set the same Bands string. The four map tracker and zoom entries
  /// start disabled.
  /// </summary>
  static readonly Dictionary<string,ShareRules> presets=new(StringComparer.Ordinal){
   ["playerUpgradeHealth"]=new ShareRules{Enabled=true,Guaranteed=20,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeStamina"]=new ShareRules{Enabled=true,Guaranteed=20,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeStrength"]=new ShareRules{Enabled=true,Guaranteed=10,Maximum=0,Start=90,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeSpeed"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=80,Drop=20,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeRange"]=new ShareRules{Enabled=true,Guaranteed=10,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeThrow"]=new ShareRules{Enabled=true,Guaranteed=10,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeExtraJump"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeLaunch"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeTumbleClimb"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeTumbleWings"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeCrouchRest"]=new ShareRules{Enabled=true,Guaranteed=10,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeDeathHeadBattery"]=new ShareRules{Enabled=true,Guaranteed=10,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeMapPlayerCount"]=new ShareRules{Enabled=true,Guaranteed=1,Maximum=1,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeArmor"]=new ShareRules{Enabled=true,Guaranteed=10,Maximum=0,Start=90,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeAutoscan"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=90,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeExtra Life"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=90,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeExtraInventorySlot"]=new ShareRules{Enabled=true,Guaranteed=1,Maximum=3,Start=75,Drop=25,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeExtraLife"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=90,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeHeartOfGold"]=new ShareRules{Enabled=true,Guaranteed=1,Maximum=0,Start=90,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeInventorySlot"]=new ShareRules{Enabled=true,Guaranteed=1,Maximum=3,Start=75,Drop=25,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeItem Resist"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=80,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeItem Value"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=80,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeMap Cosmetics Tracker"]=new ShareRules{Enabled=false,Guaranteed=1,Maximum=1,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeMap Enemy Tracker"]=new ShareRules{Enabled=false,Guaranteed=1,Maximum=1,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeMap Player Tracker"]=new ShareRules{Enabled=false,Guaranteed=1,Maximum=1,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeMap Zoom"]=new ShareRules{Enabled=false,Guaranteed=20,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeObjectDurability"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=80,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeObjectValue"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=80,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeOvercharge"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=80,Drop=10,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeRegeneration"]=new ShareRules{Enabled=true,Guaranteed=1,Maximum=5,Start=80,Drop=20,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.Garantie,Bands="21=90;31=50;41=0"},
   ["playerUpgradeSprint Usage"]=new ShareRules{Enabled=true,Guaranteed=5,Maximum=0,Start=90,Drop=5,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeValuable Count"]=new ShareRules{Enabled=true,Guaranteed=3,Maximum=0,Start=80,Drop=20,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
   ["playerUpgradeValuableDensity"]=new ShareRules{Enabled=true,Guaranteed=3,Maximum=0,Start=80,Drop=20,Minimum=0,Mode=ChanceMode.Linear,Join=JoinMode.GarantieUndZufall,Bands="21=90;31=50;41=0"},
  };
  /// <summary>
  /// Keys enumerates the dictionary's keys directly, so it lists exactly the presets above. For
  /// never returns null. An unknown or misspelled key yields new ShareRules() with that type's own
  /// defaults. A known key yields rule.Copy() rather than the stored instance itself.
  /// </summary>
  internal static IEnumerable<string> Keys=>presets.Keys;internal static ShareRules For(string key)=>presets.TryGetValue(key,out var rule)?rule.Copy():new ShareRules();
 }
 /// <summary>
 /// Key, Name and Problem start as empty strings, not null. Counts starts as null and must be
 /// assigned before Count is called. Count then returns the stored value for an id, or 0 when the
 /// id has no entry, so an id with no record reads as zero.
 /// </summary>
 internal sealed class UpgradeType {internal string Key="",Name="",Problem="";internal bool Native;internal object RepoObject;internal Item SourceItem;internal MethodInfo SetLevel;internal Dictionary<string,int> Counts;internal int Count(string id){return Counts.TryGetValue(id,out int c)?c:0;}}
}

// Stand-in for the REPOLib mod's upgrade module (the plugin finds it only by reflection): mod upgrades registered by
// id, each with its per-player levels, which are also added to the game's upgrade dictionaries, and the component of a
// mod upgrade item, whose use goes through ApplyUpgrade.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Upgrades
    {
        private static readonly Dictionary<string, PlayerUpgrade> _playerUpgrades = new();

        public static PlayerUpgrade RegisterUpgrade(string upgradeId, Item item)
        {
            var upgrade = new PlayerUpgrade { UpgradeId = upgradeId, Item = item };
            _playerUpgrades[upgradeId] = upgrade;
            StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + upgradeId] = upgrade.PlayerDictionary;
            return upgrade;
        }

        internal static PlayerUpgrade Find(string upgradeId) => _playerUpgrades.GetValueOrDefault(upgradeId);
    }

    public sealed class PlayerUpgrade
    {
        public string UpgradeId;
        public Item Item;
        public Dictionary<string, int> PlayerDictionary = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyUpgrade(string steamId, int amount) => PlayerDictionary[steamId] = PlayerDictionary.GetValueOrDefault(steamId) + amount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLevel(string steamId, int level) => PlayerDictionary[steamId] = level;
    }

    public sealed class REPOLibItemUpgrade : MonoBehaviour
    {
        public string UpgradeId { get; set; }

        /// <summary>Upgrades the player through the registered upgrade; an unregistered id gives nothing.</summary>
        public void Upgrade(string steamId) => Upgrades.Find(UpgradeId)?.ApplyUpgrade(steamId, 1);
    }
}

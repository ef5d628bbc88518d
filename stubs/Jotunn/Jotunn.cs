// Stand-in for the Jotunn library: prefab, item and localization managers, custom items cloned
// from the game's prefabs, item and requirement configs, and the helpers the plug-in calls.
// It hooks the game stand-in where the real library patches the game.
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    internal static class Main
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
        private static bool _hooked;

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            ObjectDB.AfterAwake += Managers.PrefabManager.OnGameAwake;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        internal readonly Dictionary<string, GameObject> custom = new Dictionary<string, GameObject>();
        private GameObject _container;
        private bool _vanillaRaised;

        static PrefabManager() { Main.Hook(); }

        // Custom prefabs first, then the game's scene and item database.
        public GameObject GetPrefab(string name)
        {
            if (custom.TryGetValue(name, out GameObject prefab) && prefab != null) return prefab;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        // A copy of the prefab, held inactive so it never runs.
        internal GameObject CreateClonedPrefab(string name, GameObject original)
        {
            if (_container == null)
            {
                _container = new GameObject("_JotunnPrefabContainer");
                _container.SetActive(false);
            }
            GameObject copy = UnityEngine.Object.Instantiate(original, _container.transform);
            copy.name = name;
            return copy;
        }

        // When the game's item database wakes: the vanilla prefabs are there the first time,
        // then the custom items go into the database and the custom prefabs into the scene.
        internal static void OnGameAwake(ObjectDB db)
        {
            if (!Instance._vanillaRaised)
            {
                Instance._vanillaRaised = true;
                OnVanillaPrefabsAvailable?.Invoke();
            }
            ItemManager.Instance.Register(db);
            if (ZNetScene.instance != null)
                foreach (GameObject prefab in Instance.custom.Values)
                {
                    if (ZNetScene.instance.m_prefabs.Contains(prefab)) continue;
                    ZNetScene.instance.m_prefabs.Add(prefab);
                    ZNetScene.instance.m_namedPrefabs[prefab.name] = prefab;
                }
            OnPrefabsRegistered?.Invoke();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> _items = new List<CustomItem>();

        static ItemManager() { Main.Hook(); }

        // False for an item without a prefab or a name that was added already.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogError("an item without a prefab or ItemDrop was not added");
                return false;
            }
            string name = customItem.ItemPrefab.name;
            if (_items.Exists(i => i.ItemPrefab.name == name))
            {
                Main.Log.LogWarning("an item named " + name + " was added already");
                return false;
            }
            _items.Add(customItem);
            PrefabManager.Instance.custom[name] = customItem.ItemPrefab;
            return true;
        }

        // Puts every item, and a recipe built from its config, into the database.
        internal void Register(ObjectDB db)
        {
            foreach (CustomItem item in _items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                Recipe recipe = item.ItemConfig.GetRecipe(item.ItemDrop);
                if (recipe != null) db.m_recipes.Add(recipe);
            }
            db.UpdateRegisters();
            OnItemsRegistered?.Invoke();
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() { return _localization; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        // A copy of the base prefab named name, with the config's name and description.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            GameObject original = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (original == null)
            {
                Main.Log.LogError("no prefab " + basePrefabName + " to clone " + name + " from");
                return;
            }
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, original);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
        }
    }

    public class CustomLocalization
    {
        // Feeds the language's lines from a flat { "key": "line" } file to the game.
        public void AddJsonFile(string language, string fileContent)
        {
            int i = 0;
            Skip(fileContent, ref i, '{');
            while (true)
            {
                Skip(fileContent, ref i, '"', '}');
                if (fileContent[i - 1] == '}') return;
                string key = Text(fileContent, ref i);
                Skip(fileContent, ref i, ':');
                Skip(fileContent, ref i, '"');
                Localization.instance.AddWord(language, key, Text(fileContent, ref i));
                Skip(fileContent, ref i, ',', '}');
                if (fileContent[i - 1] == '}') return;
            }
        }

        // Moves past white space and the next expected character.
        private static void Skip(string s, ref int i, params char[] expected)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length || Array.IndexOf(expected, s[i]) < 0)
                throw new FormatException("localization file: expected " + string.Join(" or ", expected) + " at " + i);
            i++;
        }

        // A string's text after its opening quote, up to and past the closing one.
        private static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            for (; s[i] != '"'; i++)
            {
                if (s[i] != '\\') { sb.Append(s[i]); continue; }
                char e = s[++i];
                if (e == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                else sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
            }
            i++;
            return sb.ToString();
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "None", "" }, { "Workbench", "piece_workbench" }, { "Forge", "forge" },
            { "Stonecutter", "piece_stonecutter" }, { "Cauldron", "piece_cauldron" },
            { "ArtisanTable", "piece_artisanstation" }, { "BlackForge", "blackforge" },
            { "GaldrTable", "piece_magetable" },
        };

        // A station's plain name to its prefab name; empty for none, any other name as it is.
        public static string GetInternalName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return Names.TryGetValue(name, out string internalName) ? internalName : name;
        }
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        // An item that is not there is held by a placeholder under the asked-for name.
        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = Managers.PrefabManager.Instance.GetPrefab(Item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Main.Log.LogWarning("requirement " + Item + " is not an item in this game; a placeholder stands for it");
                drop = new GameObject("JVLmock_" + Item, typeof(ItemDrop)).GetComponent<ItemDrop>();
            }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public int Amount = 1;
        public string CraftingStation = "";
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        // A recipe for the item at the station, or null when nothing is asked for.
        internal Recipe GetRecipe(ItemDrop item)
        {
            if (Requirements.Length == 0) return null;
            var resources = new Piece.Requirement[Requirements.Length];
            for (int i = 0; i < resources.Length; i++) resources[i] = Requirements[i].GetRequirement();
            GameObject station = string.IsNullOrEmpty(CraftingStation) ? null : Managers.PrefabManager.Instance.GetPrefab(CraftingStation);
            if (!string.IsNullOrEmpty(CraftingStation) && station == null)
                Main.Log.LogWarning("no crafting station " + CraftingStation + "; the recipe for " + item.name + " needs none");
            return new Recipe
            {
                name = "Recipe_" + item.name,
                m_item = item,
                m_amount = Amount,
                m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null,
                m_minStationLevel = MinStationLevel,
                m_resources = resources,
            };
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        // A setting bound with its description; synced settings follow the server's values in a
        // multiplayer game, which this stand-in does not run.
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description, bool synced = true)
        {
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(description));
        }
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        // A readable copy, drawn through a render texture as the library does.
        public static Texture2D DuplicateTexture(Texture2D texture)
        {
            return Copy(texture, new Rect(0f, 0f, texture.width, texture.height));
        }

        // The sprite's part of its texture.
        public static Texture2D DuplicateTexture(Sprite sprite)
        {
            return Copy(sprite.texture, sprite.rect);
        }

        private static Texture2D Copy(Texture2D texture, Rect part)
        {
            RenderTexture tmp = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.Default);
            Graphics.Blit(texture, tmp);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = tmp;
            var copy = new Texture2D((int)part.width, (int)part.height);
            copy.ReadPixels(part, 0, 0);
            copy.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(tmp);
            return copy;
        }
    }
}

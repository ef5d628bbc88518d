// Stand-in for the game Valheim: the game types the plug-in uses, under the game's own names,
// holding their data as the game does. GameStartup.Run is the game's start-up.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    // Where a library hooks in after the database wakes (the real one patches Awake).
    public static event Action<ObjectDB> AfterAwake;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<string, GameObject> _byName = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
        AfterAwake?.Invoke(this);
    }

    public void UpdateRegisters()
    {
        _byName.Clear();
        foreach (GameObject item in m_items) if (item != null) _byName[item.name] = item;
    }

    public GameObject GetItemPrefab(string name)
    {
        return _byName.TryGetValue(name, out GameObject item) ? item : null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }
}

public class ItemStand : MonoBehaviour
{
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200;
    // A fixed time of day in place of the clock, as the game's debug setting has it.
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    private void Awake() { instance = this; }

    // 0 and 1 are midnight, 0.5 noon.
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        return (float)(Time.time % m_dayLengthSec / m_dayLengthSec);
    }
}

// The game's words: one table a language; each $token is looked up in the selected language,
// then in English, and shown as [token] when neither has it.
public class Localization
{
    private static Localization _instance;
    private static readonly Regex Token = new Regex(@"\$([\w]+)");
    private readonly Dictionary<string, Dictionary<string, string>> _words = new Dictionary<string, Dictionary<string, string>>();
    private string _language = "English";

    public static Localization instance { get { return _instance ?? (_instance = new Localization()); } }

    public string GetSelectedLanguage() { return _language; }
    public void SetLanguage(string language) { _language = language; }

    public void AddWord(string language, string key, string text)
    {
        if (!_words.TryGetValue(language, out Dictionary<string, string> table)) _words[language] = table = new Dictionary<string, string>();
        table[key] = text;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return Token.Replace(text, m => Find(_language, m.Groups[1].Value) ?? Find("English", m.Groups[1].Value) ?? "[" + m.Groups[1].Value + "]");
    }

    private string Find(string language, string key)
    {
        return _words.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(key, out string text) ? text : null;
    }
}

// Stand-in for the game's item drops (ItemDrop) and item data (ItemData) building the item
// tooltip, with a few item prefabs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private static readonly List<ItemDrop> prefabs = new List<ItemDrop>();

    /// <summary>The item prefab with that name (case ignored), or null.</summary>
    public static ItemDrop FindPrefab(string name)
    {
        return prefabs.Find(p => p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
    }

    internal static void CreatePrefabs()
    {
        prefabs.Clear();
        var root = new GameObject("_ItemPrefabs");
        root.SetActive(false);
        DontDestroyOnLoad(root);
        Add(root, "SwordIron", "$item_sword_iron", "A sturdy iron blade.", 1.5f, "Slash", 55);
        Add(root, "ArmorBronzeChest", "$item_chest_bronze", "Bronze plates riveted onto leather.", 10f, "Armor", 8);
        Add(root, "Wood", "$item_wood", "Good for building and burning.", 2f, null, 0);
    }

    static void Add(GameObject root, string prefab, string token, string description, float weight, string stat, float value)
    {
        var go = new GameObject(prefab);
        go.transform.SetParent(root.transform, false);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_shared = new ItemData.SharedData { m_name = token, m_description = description, m_weight = weight, m_statName = stat, m_stat = value };
        prefabs.Add(drop);
    }

    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public float m_weight = 1f;
            public string m_statName;
            public float m_stat;
        }

        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;

        public static string GetTooltip(ItemData item, int qualityLevel)
        {
            return GetTooltip(item, qualityLevel, false);
        }

        // appending: the text continues another tooltip, so the description is left out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool appending)
        {
            SharedData shared = item.m_shared;
            var text = new StringBuilder();
            if (!appending) text.Append(shared.m_description).Append("\n\n");
            if (shared.m_statName != null) text.Append(shared.m_statName).Append(": <color=orange>").Append(Num(shared.m_stat)).Append("</color>\n");
            text.Append("Quality: <color=orange>").Append(qualityLevel).Append("</color>\n");
            text.Append("Weight: <color=orange>").Append(Num(shared.m_weight)).Append("</color>");
            return text.ToString();
        }

        static string Num(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}

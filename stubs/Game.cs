// Stand-in for the game's own types that the plug-in names: gamemodes and their screen, trinkets,
// save data, the game manager, the asset database, items, denizens, regions and the player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GamemodeSetting : ScriptableObject
{
    public string id, title, description, nameAppend, leaderboardAppendID, downstreamId;
    public Color color;
    public List<string> exclusiveSettings;
    public bool allowDownstream;
    public ProgressionUnlock unlock;
}

public class ProgressionUnlock : ScriptableObject
{
    public class UnlockRequirement { }

    public List<UnlockRequirement> unlockRequirements;
}

public class M_Gamemode : ScriptableObject
{
    public string gamemodeName;
    public List<GamemodeSetting> gamemodeSettings = new List<GamemodeSetting>();
}

public class UI_GamemodeScreen_Panel : MonoBehaviour
{
    public M_Gamemode gamemode;
    /// <summary>The titles shown on the panel, one per setting of the gamemode.</summary>
    public List<string> settingEntries = new List<string>();

    public M_Gamemode GetGamemode() => gamemode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillSettings()
    {
        settingEntries.Clear();
        foreach (var setting in gamemode.gamemodeSettings) settingEntries.Add(setting.title);
    }
}

public class UI_GamemodeScreen : MonoBehaviour
{
    public M_Gamemode gamemode;

    public M_Gamemode GetGamemode() => gamemode;

    /// <summary>Makes this screen's gamemode the one the game plays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGamemode() => CL_GameManager.gamemode = gamemode;
}

public class Trinket : ScriptableObject
{
    public List<Item_Object> itemsToGrant = new List<Item_Object>();
}

public class UI_TrinketPicker : MonoBehaviour
{
    /// <summary>Saves the trinket for the current gamemode.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectTrinket(Trinket trinket) =>
        StatManager.saveData.GetGamemodeTrinkets(CL_GameManager.GetGamemodeName(true, false)).Add(trinket.name);
}

public class SaveFile
{
    /// <summary>Per gamemode name, the ids of its active settings and the names of its trinkets.</summary>
    public Dictionary<string, List<string>> activeSettings = new Dictionary<string, List<string>>();
    public Dictionary<string, List<string>> trinkets = new Dictionary<string, List<string>>();

    public bool IsSettingActive(string gamemode, string id) =>
        activeSettings.TryGetValue(gamemode, out var ids) && ids.Contains(id);

    public List<string> GetGamemodeTrinkets(string gamemode)
    {
        if (!trinkets.TryGetValue(gamemode, out var list)) trinkets[gamemode] = list = new List<string>();
        return list;
    }
}

public static class StatManager
{
    public static SaveFile saveData = new SaveFile();
}

public class CL_GameManager : MonoBehaviour
{
    public static M_Gamemode gamemode;

    public static M_Gamemode GetCurrentGamemode() => gamemode;

    /// <summary>The stand-in's gamemodes have one name, whatever is asked of it.</summary>
    public static string GetGamemodeName(bool withSettings, bool forLeaderboard) => gamemode.gamemodeName;

    /// <summary>The stand-in has no level to set up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class AssetDatabase
{
    public List<Trinket> trinketAssets = new List<Trinket>();
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<GameObject> denizenPrefabs = new List<GameObject>();
}

public static class CL_AssetManager
{
    public static AssetDatabase baseDatabase = new AssetDatabase();
}

public class ItemExecutionModule { }

public class ItemExecutionModule_PerkAdder : ItemExecutionModule { }

[Serializable]
public class Item
{
    public string itemName;
    public List<ItemExecutionModule> executionModules = new List<ItemExecutionModule>();
    /// <summary>The inventory holding the item, or null.</summary>
    public Inventory inventory;
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;

    /// <summary>Gives an item made without data its own, named after its object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (itemData == null) itemData = new Item { itemName = name };
    }
}

public class HandItem : MonoBehaviour { }
public class HandItem_Rewind : HandItem { }
public class HandItem_Glove : HandItem { }
public class HandItem_Melee_Rapier : HandItem { }
public class HandItem_BlinkEye : HandItem { }
public class HandItem_GrapplingHook : HandItem { }

public class HandItem_Food : HandItem
{
    /// <summary>What is left once the food is eaten, and its copy in the scene.</summary>
    public GameObject usedPrefab, usedObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        usedObject = UnityEngine.Object.Instantiate(usedPrefab);
        usedObject.transform.position = transform.position;
    }
}

public class GameEntity : MonoBehaviour
{
    public void Teleport(Vector3 position) => transform.position = position;
}

public class Denizen : GameEntity
{
    /// <summary>The stand-in has no behaviour to wake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class M_Region
{
    public string regionName;
}

public static class CL_EventManager
{
    public static M_Region currentRegion = new M_Region { regionName = "" };
}

public class Inventory : MonoBehaviour
{
    public Transform itemRoot;

    private void Awake()
    {
        itemRoot = new GameObject("Item Root").transform;
        itemRoot.parent = transform;
    }
}

public class ENT_Player : GameEntity
{
    private Inventory inventory;

    private void Awake() => inventory = gameObject.AddComponent<Inventory>();

    public class SaveData
    {
        /// <summary>The prefabs of the items the player carried.</summary>
        public List<GameObject> inventoryItems = new List<GameObject>();

        /// <summary>Puts a copy of each saved item under the player's inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadDataIntoPlayer(ENT_Player player, bool loadInventory)
        {
            if (!loadInventory) return;
            foreach (var prefab in inventoryItems)
                UnityEngine.Object.Instantiate(prefab).transform.parent = player.inventory.itemRoot;
        }
    }
}

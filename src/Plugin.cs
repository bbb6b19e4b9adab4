/*
 * Adds a "Randomizer" game-mode setting. While it is active, each item and denizen is replaced, as
 * its Start runs, by a clone of a prefab drawn from a weighted pool. InjectSetting puts the
 * setting on the gamemode screen. GameStart builds the pool on the first CL_GameManager.Start, and
 * on every start sets the static Randomize flag from whether setting "rndm" is active. The
 * Item_Object and Denizen Start prefixes both call ReplacerLogic, which picks, rerolls and places
 * the replacement, then destroys the original and skips its Start. The ExcludeFromSwap marker is
 * the shared state that stops swaps: it is added to replacements, granted trinket items, eaten
 * food objects and loaded inventory items.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckleRandomizer
{
    /// <summary>
    /// Empty marker component: ReplacerLogic returns at once for any object carrying it, and each
    /// replacement gets one so its own Start does not trigger a further swap.
    /// </summary>
    public class ExcludeFromSwap : MonoBehaviour
    {

    }

    /// <summary>
    /// These constants supply the BepInPlugin metadata and the Harmony instance id used for
    /// patching and unpatching.
    /// </summary>
    public class PluginInfo
    {
        public const string PLUGIN_GUID = "whiteknucklerandomizermod";
        public const string PLUGIN_NAME = "White Knuckle Randomizer";
        public const string PLUGIN_VERSION = "1.0.7";
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "WhiteKnuckleRandomizer";
        public const string PLUGIN_NAME = "White Knuckle Randomizer";
        public const string PLUGIN_VERSION = "1.0.0";
    }

    /// <summary>
    /// Gamemode setting with id "rndm", the id GameStart checks. InjectSetting creates it through
    /// ScriptableObject.CreateInstance and then assigns these fields again, this time with an empty
    /// exclusiveSettings list.
    /// </summary>
    public class RandomizeSetting : GamemodeSetting
    {
        public RandomizeSetting()
        {

            id = "rndm";
            title = "Randomizer";
            description = "Randomizes items and denizens";
            color = Color.blue;
            exclusiveSettings = new List<string> { "competetive" };


            nameAppend = "";
            leaderboardAppendID = "";
            allowDownstream = false;
            downstreamId = "";
        }

    }

    //This attribute is required, and lists metadata for your plugin.
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned from the BepInEx logger in Awake; the static patches and ReplacerLogic log
        /// through it, so they rely on Awake having run first.
        /// </summary>
        internal static new ManualLogSource Logger;
        // The Awake() method is run at the very start when the game is initialized.
        public struct GameobjectWithWeight
        {
            /// <summary>
            /// Config entry bound in GameStart holding the chance, from 0 to 1, that a drawn prefab
            /// is accepted in ReplacerLogic. Because it is a reference, it stays the same entry
            /// when the struct is copied out of the list.
            /// </summary>
            public BepInEx.Configuration.ConfigEntry<float> weight;
            /// <summary>
            /// A prefab asset rather than a scene object; callers instantiate it.
            /// </summary>
            public GameObject gobject;
        }
        /// <summary>
        /// Kept in a static field so the static GameStart patch can bind per-prefab weight entries
        /// into this plugin's config file.
        /// </summary>
        public static ConfigFile basePluginConfigFile;

        /// <summary>
        /// Read by ReplacerLogic; while it is false, every Start runs unchanged.
        /// </summary>
        public static bool Randomize = false;

        /// <summary>
        /// These are read on each swap or pool build: limitMass and rareTrinkets in ReplacerLogic,
        /// removeMass in GameStart, and evilMode in both.
        /// </summary>
        public static ConfigEntry<bool> limitMass;
        public static ConfigEntry<bool> removeMass;
        public static ConfigEntry<bool> rareTrinkets;
        public static ConfigEntry<bool> evilMode;


        /// <summary>
        /// Built once by GameStart from the item and denizen prefabs. Entries are drawn uniformly
        /// by index and then filtered by weight; in evilMode the list holds three copies of one
        /// Hunter prefab.
        /// </summary>
        public static List<GameobjectWithWeight> prefabs;

        /// <summary>
        /// Set once the pool exists, which switches GameStart to only updating Randomize.
        /// </summary>
        public static bool Initialized = false;

        private void SetupConfig()
        {
            basePluginConfigFile = this.Config;
            limitMass = Config.Bind<bool>(
                section: "Random Spawning",
                key: "Limit mass spawns", 
                defaultValue: true, 
                description: "Limits mass replacements to abyss and beyond.");

            removeMass = Config.Bind<bool>(
                section: "Random Spawning",
                key: "Remove all mass replacements",
                defaultValue: false,
                description: "Removes mass from the random denizen pool."
                );

            rareTrinkets = Config.Bind<bool>(
                section: "Random Spawning",
                key: "Make trinkets rare",
                defaultValue: true,
                description: "Make trinkets and artifacts spawn less. This should balance the early game a bit more.");

            // Although its key is "Easy Mode", when this is true GameStart narrows the pool to a
            // Hunter prefab, and the flag also overrides removeMass and the limitMass check.
            evilMode = Config.Bind<bool>(
                section: "General",
                key: "Easy Mode",
                defaultValue: false,
                description: "");
        }

        protected static Harmony harmony = null;
        /// <summary>
        /// Static, so any later Plugin instance, such as the one OnDestroy adds, returns from Awake
        /// without binding the config or patching a second time.
        /// </summary>
        private static bool awoken = false;
        private void Awake()
        {
            if (awoken) return;
            SetupConfig();

            Logger = base.Logger;  // Assign PluginLogger
            Logger.LogInfo($"Plugin {PluginInfo.PLUGIN_GUID} is loaded!");
            // Harmony patching goes here
            harmony = new Harmony(PluginInfo.PLUGIN_GUID);  // Create a named Harmony instance
            // PatchAll applies every [HarmonyPatch] nested class in this assembly, so all the
            // prefixes and postfixes below take effect here.
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());  // Patch the methods defined in this namespace/class
            // Keeps the plugin object alive across scene loads.
            DontDestroyOnLoad(this);
            awoken = true;
        }

        // This method runs if this Monobehaviour is destroyed
        private void OnDestroy()
        {
            // Acts only while the plugin's scene is still loaded: it adds a new Plugin to the
            // first root object of the active scene and removes the Harmony patches only if that
            // add returns null.
            if (base.gameObject.scene.isLoaded)
            {
                if (SceneManager.GetActiveScene().GetRootGameObjects()[0].AddComponent<Plugin>() == null)
                {
                    Logger.LogFatal("Plugin is being Destroyed");
                   
                    harmony.UnpatchSelf();  // Unpatch any harmony patches you have applied
                }
            }
        }

        /// <summary>
        /// Draws prefabs uniformly, ignoring weights, up to 300 times. It returns the first draw
        /// that is a prefab without Item_Object, or an item whose name lacks "Trinket"/"trinket",
        /// has no PerkAdder module and has a HandItem outside the five listed types. If no draw
        /// qualifies, the last one is returned. It returns the asset, which callers instantiate.
        /// </summary>
        private static GameObject EnsureNoRareItem()
        {
            GameObject gobj = null;
            for (int attempts = 0; attempts < 300; attempts++)
            {
                gobj = prefabs[(UnityEngine.Random.Range(0, prefabs.Count))].gobject;
                // Used only in the item branch, where an item with no HandItem components is never
                // returned.
                var components = gobj.GetComponents(typeof(HandItem));
                var item = gobj.GetComponent<Item_Object>();
                if (item != null)
                {
                    if (!gobj.name.Contains("Trinket") && !gobj.name.Contains("trinket"))
                    {
                        bool hasPerkAdder = false;

                        // A single PerkAdder module is enough to mark the item as rare here.
                        for (int i = 0; i < item.itemData.executionModules.Count; i++)
                        {
                            if (item.itemData.executionModules[i].GetType() == typeof(ItemExecutionModule_PerkAdder))
                            {
                                hasPerkAdder = true;
                            }
                        }
                        if (!hasPerkAdder)
                        {
                            // One allowed component is enough to return the item; an item whose
                            // HandItem components are all of the listed types is rejected, and
                            // another draw follows.
                            foreach (var component in components)
                            {
                                var type = component.GetType();
                                if (
                                    type != typeof(HandItem_Rewind) &&
                                    type != typeof(HandItem_Glove) &&
                                    type != typeof(HandItem_Melee_Rapier) &&
                                    type != typeof(HandItem_BlinkEye) &&
                                    type != typeof(HandItem_GrapplingHook))
                                {
                                    return gobj;
                                }
                            }
                        }
                    }
                }
                else
                {
                    return gobj;
                }
            }
            if(gobj == null)
            {
                Logger.LogFatal("Somehow no valid object found");
                return prefabs[(UnityEngine.Random.Range(0, prefabs.Count))].gobject;
            }
            return gobj;
        }


        /// <summary>
        /// Shared prefix for Item_Object.Start and Denizen.Start. It returns true to let the
        /// original Start run: for marked objects, when randomizing is off, for inventory items and
        /// listed denizens, and after an exception. It returns false once the object is replaced,
        /// which makes Harmony skip the original Start.
        /// </summary>
        private static bool ReplacerLogic(MonoBehaviour __instance, bool isDenizen)
        {
            try
            {
                if (__instance.GetComponent<ExcludeFromSwap>() != null)
                {
                    return true;
                }
                // Checked after the marker, so marked objects pass through regardless of the flag.
                if (!Randomize) return true;

                if (__instance is Item_Object)
                {
                    // Items already held in an inventory keep their identity; denizens skip this
                    // test.
                    if (!isDenizen && ((Item_Object)__instance).itemData.inventory != null)
                    {
                        return true;
                    }
                }

                //From now on, we will operate under the assumption that randomizer is active and the object Is Not part of the starting inventory

                if (__instance.name.Contains("Denizen_Hunter") ||
                    __instance.name.Contains("Denizen_Face") ||
                    __instance.name.Contains("Mother"))
                {
                    // These denizens are marked and kept, so they are never swapped away, and the
                    // marker makes any later Start return early.
                    __instance.gameObject.AddComponent<ExcludeFromSwap>();
                    return true;
                }
                // The first pick is uniform by index. Each of up to three weight checks keeps the
                // pick with a probability equal to its weight; otherwise the clone is destroyed
                // and a new draw is made. For example, a weight of 0.25 passes about one check in
                // four. After three failed checks, the last draw stays whatever its weight.
                GameobjectWithWeight element = prefabs[UnityEngine.Random.Range(0, prefabs.Count)];
                var gameObject = UnityEngine.Object.Instantiate(element.gobject);
                for (var attempts = 0; attempts < 3; attempts++)
                {
                    if (UnityEngine.Random.Range(0f,1f) < element.weight.Value)
                    {
                        break;
                    }
                    else
                    {
                        element = prefabs[(UnityEngine.Random.Range(0, prefabs.Count))];
                        UnityEngine.Object.Destroy(gameObject);
                        gameObject = UnityEngine.Object.Instantiate(element.gobject);
                    }
                }             
                

                // Trinkets, perk-adding items, and items whose HandItem is one of the five listed
                // types count as rare. Nine times in ten, a rare clone is destroyed and replaced with
                // an instance of EnsureNoRareItem's pick. The skip flag ensures that only the first
                // matching rule applies.
                if (rareTrinkets.Value)
                {
                    // GetComponent returns a single HandItem, so only that component's type is
                    // tested below, whereas EnsureNoRareItem tests each component.
                    var handItem = gameObject.GetComponent<HandItem>();
                    bool skip = false;
                    var item = gameObject.GetComponent<Item_Object>();
                    if (item != null)
                    {
                        // Case-sensitive match, whereas EnsureNoRareItem also checks the
                        // lower-case "trinket".
                        if (gameObject.name.Contains("Trinket"))
                        {
                            if (UnityEngine.Random.Range(0, 10) < 9)
                            {
                                UnityEngine.Object.Destroy(gameObject);
                                gameObject = UnityEngine.Object.Instantiate(EnsureNoRareItem());
                            }
                            skip = true;
                        }
                        if(!skip)
                        {
                            for (int i = 0; i < item.itemData.executionModules.Count; i++)
                            {
                                if (item.itemData.executionModules[i].GetType() == typeof(ItemExecutionModule_PerkAdder))
                                {
                                    if (UnityEngine.Random.Range(0, 10) < 9)
                                    {
                                        UnityEngine.Object.Destroy(gameObject);
                                        gameObject = UnityEngine.Object.Instantiate(EnsureNoRareItem());
                                    }
                                    skip = true;
                                    break;
                                }
                            }
                        }
                        if(!skip)
                        {
                            if(handItem != null)
                            {
                                var type = handItem.GetType();
                                if(
                                    type == typeof(HandItem_Rewind) ||
                                    type == typeof(HandItem_Glove) ||
                                    type == typeof(HandItem_Melee_Rapier) ||
                                    type == typeof(HandItem_BlinkEye) ||
                                    type == typeof(HandItem_GrapplingHook)
                                    )
                                {
                                    if (UnityEngine.Random.Range(0, 10) < 9)
                                    {
                                        UnityEngine.Object.Destroy(gameObject);
                                        gameObject = UnityEngine.Object.Instantiate(EnsureNoRareItem());
                                    }
                                }
                            }
                        }
                    }
                }

                // Rerolls any "Jack" pick uniformly, without weights, up to 200 times. Clones keep
                // the prefab name with "(Clone)" appended, so Contains still matches them.
                for (int i = 0; i < 200; i++)
                {
                    if (gameObject.name.Contains("Jack"))
                    {
                        UnityEngine.Object.Destroy(gameObject);
                        gameObject = UnityEngine.Object.Instantiate(prefabs[(UnityEngine.Random.Range(0, prefabs.Count))].gobject);
                    }
                    else
                        break;
                }
                // Outside regions whose name contains "abyss" or "nest", with limitMass on and
                // evilMode off, Hunter and Face picks are rerolled uniformly. The & operators do
                // not short-circuit, but on these bools they act as a logical AND.
                if (gameObject.name.Contains("Denizen_Hunter") ||
                    gameObject.name.Contains("Denizen_Face"))  //Check so we dont spawn the mass before the abyss
                {
                    if (!CL_EventManager.currentRegion.regionName.Contains("abyss") &
                        !CL_EventManager.currentRegion.regionName.Contains("nest") &
                        limitMass.Value &
                        !evilMode.Value
                        )
                    {
                        var found = false;
                        UnityEngine.Object.Destroy(gameObject);
                        gameObject = UnityEngine.Object.Instantiate(prefabs[(UnityEngine.Random.Range(0, prefabs.Count))].gobject);
                        // Repeats until a draw's name contains neither marker.
                        while (!found)
                        {
                            if (gameObject.name.Contains("Denizen_Hunter") ||
                            gameObject.name.Contains("Denizen_Face"))
                            {
                                UnityEngine.Object.Destroy(gameObject);
                                gameObject = UnityEngine.Object.Instantiate(prefabs[(UnityEngine.Random.Range(0, prefabs.Count))].gobject);
                            }
                            else
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }
                

                // Marks the replacement before its own Start runs, so ReplacerLogic leaves it
                // alone at that point.
                gameObject.AddComponent<ExcludeFromSwap>();
                // Denizens are moved through GameEntity.Teleport; other objects just have their
                // transform position set.
                if (gameObject.GetComponent<Denizen>() != null)
                {
                    ((GameEntity)gameObject.GetComponent<Denizen>()).Teleport(__instance.transform.position);
                }
                else
                {
                    gameObject.transform.position = __instance.transform.position;
                }
                // Copying the name and parent puts the replacement where the original sat in the
                // hierarchy. Destroying the original and returning false stops the original Start.
                gameObject.name = __instance.name;
                gameObject.transform.parent = __instance.transform.parent;
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }
            catch (System.Exception e)
            {
                // Errors are logged and the method falls through to return true, so the original
                // Start still runs.
                Logger.LogError(e);
                Logger.LogError(e.Source);
            }
            return true;
        }


        //Set up the gamemode
        [HarmonyPatch(typeof(UI_GamemodeScreen_Panel), "FillSettings")]
        private static class InjectSetting
        {
            /// <summary>
            /// Created once and reused, so Contains finds the same instance on later FillSettings
            /// calls and it is not added twice.
            /// </summary>
            static RandomizeSetting gamemodeSetting = null;
            static void Prefix(UI_GamemodeScreen_Panel __instance)
            {
                if (gamemodeSetting == null)
                {
                    gamemodeSetting = ScriptableObject.CreateInstance<RandomizeSetting>();
                    gamemodeSetting.id = "rndm";
                    gamemodeSetting.title = "Randomizer";
                    gamemodeSetting.description = "Randomizes items and denizens";
                    gamemodeSetting.color = Color.blue;
                    gamemodeSetting.exclusiveSettings = new List<string> { };
                    gamemodeSetting.nameAppend = "";
                    gamemodeSetting.leaderboardAppendID = "";
                    gamemodeSetting.allowDownstream = false;
                    gamemodeSetting.downstreamId = "";
                    // A fresh ProgressionUnlock with an empty requirement list.
                    gamemodeSetting.unlock = ScriptableObject.CreateInstance<ProgressionUnlock>();
                    gamemodeSetting.unlock.unlockRequirements = new List<ProgressionUnlock.UnlockRequirement>();
                }

                if (gamemodeSetting == null)
                {
                    throw new System.Exception("We fucked up");
                }

                // As a prefix, this adds the setting to the gamemode's list before FillSettings
                // builds its entries.
                if (!__instance.GetGamemode().gamemodeSettings.Contains(gamemodeSetting))
                {
                    __instance.GetGamemode().gamemodeSettings.Add(gamemodeSetting);
                }
            }
        }
        [HarmonyPatch(typeof(CL_GameManager), "Start")]
        private static class GameStart
        {
            [HarmonyPostfix]
            private static void Postfix()
            {

                // The first call builds the pool, then calls itself once more. Each later call only
                // sets Randomize from whether "rndm" is active for the current gamemode, and logs
                // the result.
                if (Initialized)
                {
                    if (StatManager.saveData.IsSettingActive(CL_GameManager.GetCurrentGamemode().gamemodeName, "rndm"))
                    {
                        Randomize = true;
                    }
                    else
                    {
                        Randomize = false;
                    }
                    Logger.LogMessage($"Randomization is {(Randomize ? "On" : "Off")}");

                    return;
                };

                try
                {
                    prefabs = new List<GameobjectWithWeight>();

                    // Marks each trinket's granted item prefabs, so objects instantiated from them
                    // carry the marker and are never swapped.
                    foreach (var trinket in CL_AssetManager.baseDatabase.trinketAssets)
                    {
                        foreach (Item_Object item in trinket.itemsToGrant)
                        {
                            item.gameObject.AddComponent<ExcludeFromSwap>();
                        }
                    }

                    // Prefabs without Item_Object are skipped. Each other item gets a weight entry
                    // keyed by its itemName in section "Item Spawn Chance", with a default of 1;
                    // items that share an itemName share one entry.
                    foreach (var item in CL_AssetManager.baseDatabase.itemPrefabs)
                    {
                        Item_Object itemData = item.GetComponent<Item_Object>();
                        if (itemData == null)
                        {
                            continue;
                        }
                        var config = basePluginConfigFile.Bind(
                            section: "Item Spawn Chance",
                            key: itemData.itemData.itemName,
                            defaultValue: 1f,
                            description: ".");
                        prefabs.Add(new GameobjectWithWeight
                        {
                            gobject = item,
                            weight = config
                        });
                    }

                    // Every denizen prefab gets an entry keyed by its object name in section
                    // "Denizen Spawn Chance".
                    foreach (var item in CL_AssetManager.baseDatabase.denizenPrefabs)
                    {
                        var config = basePluginConfigFile.Bind(
                            section: "Denizen Spawn Chance",
                            key: item.name,
                            defaultValue: 1f,
                            description: ".");
                        prefabs.Add(new GameobjectWithWeight
                        {
                            gobject = item,
                            weight = config
                        });
                    }

                    // Sets weight 0 for entries whose names contain Hunter, Face or Jack, matched
                    // without regard to case. The list indexer returns a copy of the struct, but
                    // weight refers to the shared ConfigEntry, so the assignment reaches the
                    // config itself.
                    if (removeMass.Value && !evilMode.Value)
                    {
                        for (int i = 0; i < prefabs.Count; i++)
                        {
                            if (
                                prefabs[i].gobject.name.IndexOf("Denizen_Hunter", StringComparison.OrdinalIgnoreCase) >= 0
                                || prefabs[i].gobject.name.IndexOf("Denizen_Face", StringComparison.OrdinalIgnoreCase) >= 0
                                || prefabs[i].gobject.name.IndexOf("Jack", StringComparison.OrdinalIgnoreCase) >= 0
                                )
                            {
                                prefabs[i].weight.Value = 0f;
                            }
                        }
                    }else if (evilMode.Value)
                    {
                        // Keeps the last prefab whose name contains "Hunter" and makes it the
                        // whole pool, so every draw returns it.
                        GameobjectWithWeight hunter = default(GameobjectWithWeight);
                        for (int i = 0; i < prefabs.Count; i++)
                        {
                            if (
                                prefabs[i].gobject.name.Contains("Hunter"))
                            {
                                hunter = prefabs[i];
                            }
                        }
                        // If no Hunter is found, evilMode is switched off in the config and the
                        // full pool stays in place.
                        if (hunter.gobject == null)
                        {
                            Logger.LogWarning("Couldnt find Hunter Denizen");
                            evilMode.Value = false;
                            Initialized = true;
                            Postfix();
                            return;
                        }
                        prefabs = new List<GameobjectWithWeight> {hunter,hunter ,hunter  };
                    }
                    Initialized = true;
                    Postfix();
                    
                }
                catch (System.Exception e)
                {
                    // On failure Initialized stays false, so the next game start tries to build
                    // the pool again.
                    Logger.LogFatal(e);
                }
                
            }
        }

        [HarmonyPatch(typeof(HandItem_Food), "Initialize")]
        private static class EatenItemFixer
        {
            [HarmonyPostfix]
            private static void Postfix(HandItem_Food __instance)
            {
                // Marks the food's used object so it is not swapped when its Start runs.
                __instance.usedObject.gameObject.AddComponent<ExcludeFromSwap>();
            }
        }

        [HarmonyPatch(typeof(Item_Object), "Start")]
        private static class ItemReplacer
        {
            [HarmonyPrefix]
            private static bool Prepatch(Item_Object __instance)
            {
                // Items are replaced as their Start begins; passing false enables the inventory
                // test.
                return ReplacerLogic(__instance, false);
            }
        }

        [HarmonyPatch(typeof(UI_TrinketPicker),"SelectTrinket")]
        private static class TrinketPickLogger
        {
            /// <summary>
            /// Logs the trinkets saved for the current gamemode after one is picked, without
            /// changing any state.
            /// </summary>
            static void Postfix()
            {
                
                Logger.LogInfo($"{StatManager.saveData.GetGamemodeTrinkets(CL_GameManager.GetGamemodeName(true, false)).Count} Trinkets found");
                foreach (var trinket in StatManager.saveData.GetGamemodeTrinkets(CL_GameManager.GetGamemodeName(true, false)))
                {
                    Logger.LogInfo(trinket);
                }
            }
        }

        [HarmonyPatch(typeof(UI_GamemodeScreen), "LoadGamemode")]
        private static class GamemodeLoadLogger
        {
            /// <summary>
            /// Logs the gamemode name and its saved trinkets when a gamemode loads.
            /// </summary>
            static void Postfix(UI_GamemodeScreen __instance)
            {
                Logger.LogInfo("Loading gamemode " + __instance.GetGamemode().gamemodeName);
                foreach (var trinket in StatManager.saveData.GetGamemodeTrinkets(CL_GameManager.GetGamemodeName(true, false)))
                {
                    Logger.LogInfo(trinket);
                }
            }
        }

        [HarmonyPatch(typeof(ENT_Player.SaveData), "LoadDataIntoPlayer")]
        private static class PreventInventoryItemChange
        {
            [HarmonyPostfix]
            private static void Postfix(ref ENT_Player player, bool loadInventory = true)
            {
                // Reads the private inventory field through reflection and marks every Item_Object
                // under its itemRoot, so items restored from save data are not swapped.
                if (loadInventory)
                {
                    foreach (var item in ((Inventory)typeof(ENT_Player)
                        .GetField("inventory", 
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .GetValue(player))
                        .itemRoot.GetComponentsInChildren<Item_Object>())
                    {
                        item.gameObject.AddComponent<ExcludeFromSwap>();

                    }
                }
            }
        }

        [HarmonyPatch(typeof(Denizen), "Start")]
        private static class DenizenReplacer
        {
            [HarmonyPrefix]
            private static bool Prepatch(Denizen __instance)
            {
                // Denizens go through the same logic; passing true skips the inventory test.
                return ReplacerLogic(__instance,true);
            }
        }
    }
}

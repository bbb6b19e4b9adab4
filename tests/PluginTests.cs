using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using WhiteKnuckleRandomizer;
using Xunit;

// Harmony's patches and the plug-in's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Names the prefab a scene object was cloned from, as swapped objects take the original's name.</summary>
public class Source : MonoBehaviour
{
    /// <summary>
    /// Set on every test prefab and copied with the other components by Instantiate. A swapped-in
    /// replacement keeps the original's name, so this field is what tells the two apart.
    /// </summary>
    public string prefab;
}

public class PluginTests
{
    /// <summary>
    /// The path the stub BaseUnityPlugin builds from the plug-in's GUID.
    /// </summary>
    const string ConfigPath = "BepInEx/config/whiteknucklerandomizermod.cfg";
    /// <summary>
    /// The object the static constructor gave the plug-in. The first test expects the load to have
    /// taken it out of the active scene's hierarchy.
    /// </summary>
    static readonly GameObject pluginObject;
    /// <summary>
    /// Only the console output printed while the plug-in loaded, kept before any per-test writer
    /// replaces it.
    /// </summary>
    static readonly string loadLog;
    /// <summary>
    /// Each test gets its own writer in the constructor, so log assertions see only that test's
    /// output.
    /// </summary>
    readonly StringWriter log = new StringWriter();

    // BepInEx's part, once per process, as the plug-in's Awake binds and patches only once.
    static PluginTests()
    {
        // Removes a config left by an earlier run. Otherwise the stub ConfigFile would read the
        // old values in its constructor instead of writing the defaults.
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        var writer = new StringWriter();
        Console.SetOut(writer);
        pluginObject = new GameObject("BepInEx_Manager");
        // The stub calls Awake inside AddComponent, so the plug-in has bound its settings and
        // patched by the time this returns.
        pluginObject.AddComponent<Plugin>();
        loadLog = writer.ToString();
    }

    public PluginTests()
    {
        Console.SetOut(log);
        // Each set saves the config file, as Value's setter does in the stub.
        Plugin.limitMass.Value = true;
        Plugin.removeMass.Value = false;
        Plugin.rareTrinkets.Value = false;
        Plugin.evilMode.Value = false;
        // Fresh save data and a fresh database keep settings, trinkets and prefabs from reaching
        // the next test. Plugin.prefabs and Plugin.Randomize are not reset here, so tests that
        // rely on them call BuildPool or Randomize first.
        StatManager.saveData = new SaveFile();
        CL_GameManager.gamemode = ScriptableObject.CreateInstance<M_Gamemode>();
        // Randomize writes the setting under "Campaign", and the stub GetGamemodeName returns this
        // name whatever it is asked.
        CL_GameManager.gamemode.gamemodeName = "Campaign";
        CL_EventManager.currentRegion = new M_Region { regionName = "silos" };
        CL_AssetManager.baseDatabase = new AssetDatabase();
    }

    static GameObject ItemPrefab<T>(string name) where T : HandItem, new()
    {
        var prefab = StandIn.Prefab(name);
        prefab.AddComponent<Item_Object>().itemData = new Item { itemName = name };
        prefab.AddComponent<T>();
        prefab.AddComponent<Source>().prefab = name;
        return prefab;
    }

    static GameObject DenizenPrefab(string name)
    {
        var prefab = StandIn.Prefab(name);
        prefab.AddComponent<Denizen>();
        prefab.AddComponent<Source>().prefab = name;
        return prefab;
    }

    /// <summary>An item prefab that a trinket in the asset database grants.</summary>
    static GameObject GrantedItemPrefab()
    {
        var granted = ItemPrefab<HandItem>("Item_Granted");
        var trinket = ScriptableObject.CreateInstance<Trinket>();
        trinket.itemsToGrant.Add(granted.GetComponent<Item_Object>());
        // Both callers add this trinket before the pool is built. The ExcludeFromSwap check on the
        // granted prefab is made after that first start.
        CL_AssetManager.baseDatabase.trinketAssets.Add(trinket);
        return granted;
    }

    static void StartGame()
    {
        // The stub queues the new component's Start for the next frame. So whatever runs at
        // CL_GameManager.Start happens inside this RunFrame.
        new GameObject("Game Manager").AddComponent<CL_GameManager>();
        StandIn.RunFrame();
    }

    /// <summary>The first game start builds the pool from these prefabs.</summary>
    static void BuildPool(params GameObject[] prefabs)
    {
        var database = CL_AssetManager.baseDatabase;
        database.itemPrefabs.Clear();
        database.denizenPrefabs.Clear();
        foreach (var prefab in prefabs)
            (prefab.GetComponent<Denizen>() == null ? database.itemPrefabs : database.denizenPrefabs).Add(prefab);
        // Cleared so that the coming start counts as the first one and builds the pool again from
        // the database just filled.
        Plugin.Initialized = false;
        StartGame();
    }

    /// <summary>A pool of these prefabs, all weighted 1, with the Randomizer setting active.</summary>
    static void Randomize(params GameObject[] prefabs)
    {
        BuildPool(prefabs);
        // Set after the build, so weights the build chose, such as the zeros from removeMass,
        // become 1 and every entry has even odds.
        foreach (var entry in Plugin.prefabs) entry.weight.Value = 1f;
        // Written after BuildPool's start, so the second start is what makes Plugin.Randomize
        // follow it.
        StatManager.saveData.activeSettings["Campaign"] = new() { "rndm" };
        StartGame();
    }

    static GameObject Spawn(GameObject prefab, Transform parent)
    {
        var clone = UnityEngine.Object.Instantiate(prefab);
        clone.transform.parent = parent;
        // Set after parenting. The position (3, 4, 5) lets a test check that a replacement stands
        // where the original did.
        clone.transform.position = new Vector3(3, 4, 5);
        return clone;
    }

    /// <summary>Spawns the prefab, runs a frame and tells which prefab now stands in its place.</summary>
    static string Swap(GameObject prefab)
    {
        // A new parent on each call means the single Source found under it is either the clone or
        // whatever replaced it.
        var spot = new GameObject("Spot").transform;
        Spawn(prefab, spot);
        // Start, and so any swap, runs in this frame. Destroyed objects are unparented at the end
        // of the same frame, so the original no longer shows under the spot.
        StandIn.RunFrame();
        // Single throws if the swap left both objects under the spot, or neither.
        return spot.GetComponentsInChildren<Source>().Single().prefab;
    }

    /// <summary>
    /// An object counts only if it can be reached from a root of the active scene. A destroyed
    /// object stops counting once RunFrame removes it from its scene and parent.
    /// </summary>
    static bool InScene(GameObject obj) =>
        SceneManager.GetActiveScene().GetRootGameObjects().Any(root => root.transform.GetComponentsInChildren<Transform>().Any(t => t.gameObject == obj));

    [Fact]
    public void AwakeBindsSettingsLogsPatchesAndKeepsItself()
    {
        Assert.Contains("Plugin whiteknucklerandomizermod is loaded!", loadLog);
        var config = File.ReadAllText(ConfigPath);
        foreach (var key in new[] { "Limit mass spawns", "Remove all mass replacements", "Make trinkets rare", "Easy Mode" })
            Assert.Contains(key + " = ", config);
        // Owners holds the Harmony ids that patched Denizen.Start; the plug-in's id is its GUID.
        Assert.Contains("whiteknucklerandomizermod", Harmony.GetPatchInfo(AccessTools.Method(typeof(Denizen), "Start")).Owners);
        Assert.False(InScene(pluginObject));
        // This second Plugin's Awake must print nothing, as binding and patching happen once per
        // process.
        new GameObject("Second").AddComponent<Plugin>();
        Assert.Empty(log.ToString());
    }

    [Fact]
    public void FillSettingsAddsRandomizerOnce()
    {
        var panel = new GameObject("Panel").AddComponent<UI_GamemodeScreen_Panel>();
        panel.gamemode = CL_GameManager.gamemode;
        panel.FillSettings();
        // Filling twice must leave a single Randomizer setting and a single panel entry. The entry
        // being present shows the setting is in place before the titles are copied.
        panel.FillSettings();
        Assert.Equal("Randomizer", Assert.Single(panel.gamemode.gamemodeSettings, s => s.id == "rndm").title);
        Assert.Equal(new[] { "Randomizer" }, panel.settingEntries);
    }

    [Fact]
    public void FirstStartBuildsPoolWithWeightsAndMarksGrantedItems()
    {
        var granted = GrantedItemPrefab();
        // No_Item has neither Item_Object nor Denizen. A count of 2 means the build leaves it out
        // of the pool.
        BuildPool(ItemPrefab<HandItem>("Item_Pool3"), DenizenPrefab("Denizen_Pool3"), StandIn.Prefab("No_Item"));
        Assert.Equal(2, Plugin.prefabs.Count);
        var config = File.ReadAllText(ConfigPath);
        // Each entry is bound under a section for its kind with default weight 1. The pattern
        // [^\[]* keeps the match inside that section.
        Assert.Matches(@"\[Item Spawn Chance\][^\[]*Item_Pool3 = 1", config);
        Assert.Matches(@"\[Denizen Spawn Chance\][^\[]*Denizen_Pool3 = 1", config);
        Assert.NotNull(granted.GetComponent<ExcludeFromSwap>());
    }

    [Fact]
    public void PoolRules_RemoveMassZeroesHunterFaceJack_EasyModeMakesHuntersOrFallsBack()
    {
        Plugin.removeMass.Value = true;
        // The lower-case "denizen_face" still gets weight 0, so the name check ignores case. Roach
        // keeps 1.
        BuildPool(DenizenPrefab("Denizen_Hunter"), DenizenPrefab("denizen_face"), DenizenPrefab("Denizen_Jack"), DenizenPrefab("Denizen_Roach"));
        Assert.Equal(new[] { 0f, 0f, 0f, 1f }, Plugin.prefabs.Select(p => p.weight.Value));

        Plugin.evilMode.Value = true;
        BuildPool(DenizenPrefab("Denizen_Hunter"), DenizenPrefab("Denizen_Roach"));
        // With Easy Mode on and a Hunter available, the pool holds three Hunter entries and the
        // Roach is gone.
        Assert.Equal(new[] { "Denizen_Hunter", "Denizen_Hunter", "Denizen_Hunter" }, Plugin.prefabs.Select(p => p.gobject.name));

        // With no Hunter, Easy Mode logs, turns itself off, and leaves the one Roach entry.
        BuildPool(DenizenPrefab("Denizen_Roach"));
        Assert.Contains("Couldnt find Hunter Denizen", log.ToString());
        Assert.False(Plugin.evilMode.Value);
        Assert.Single(Plugin.prefabs);
    }

    [Fact]
    public void EveryStartFollowsTheRandomizerSetting()
    {
        // Forced false so the next assertion shows it was the start inside BuildPool that turned
        // it on.
        Plugin.Randomize = false;
        StatManager.saveData.activeSettings["Campaign"] = new() { "rndm" };
        BuildPool(DenizenPrefab("Denizen_Roach"));
        Assert.True(Plugin.Randomize);
        StartGame();
        Assert.True(Plugin.Randomize);
        // Clearing the list turns the setting off while the gamemode's key stays.
        StatManager.saveData.activeSettings["Campaign"].Clear();
        StartGame();
        Assert.False(Plugin.Randomize);
        Assert.Contains("Randomization is On", log.ToString());
        Assert.Contains("Randomization is Off", log.ToString());
    }

    [Fact]
    public void ItemIsReplacedInPlace_InventoryItemStays()
    {
        Randomize(ItemPrefab<HandItem>("Item_Rock"));
        var spot = new GameObject("Spot").transform;
        // Item_Pipe is not in the pool, and Item_Rock is the only pick.
        var original = Spawn(ItemPrefab<HandItem>("Item_Pipe"), spot);
        StandIn.RunFrame();
        var replacement = spot.GetComponentsInChildren<Source>().Single();
        Assert.Equal("Item_Rock", replacement.prefab);
        Assert.Equal("Item_Pipe(Clone)", replacement.name);
        // Matches y = 4 from Spawn.
        Assert.Equal(4, replacement.transform.position.y);
        Assert.NotNull(replacement.GetComponent<ExcludeFromSwap>());
        Assert.False(InScene(original));

        var held = Spawn(ItemPrefab<HandItem>("Item_Held"), spot);
        // An item whose data names an inventory counts as held and must stay where it is.
        held.GetComponent<Item_Object>().itemData.inventory = new GameObject("Inventory").AddComponent<Inventory>();
        StandIn.RunFrame();
        Assert.True(InScene(held));
    }

    [Fact]
    public void DenizenIsTeleportedReplacement_HunterFaceMotherStay()
    {
        Randomize(DenizenPrefab("Denizen_Roach"));
        Assert.Equal("Denizen_Roach", Swap(DenizenPrefab("Denizen_Crawler")));
        // Crawler is replaced by the only pool entry, while Hunter, Face and Mother must each stay
        // as spawned.
        foreach (var name in new[] { "Denizen_Hunter", "Denizen_Face", "Denizen_Mother" })
            Assert.Equal(name, Swap(DenizenPrefab(name)));
    }

    [Theory]
    [InlineData("abyss", true, false)]
    [InlineData("the nest", true, false)]
    [InlineData("silos", false, false)]
    [InlineData("silos", true, true)]
    public void HunterPicksAreKeptInAbyssOrNestOrWithoutLimitOrInEasyMode(string region, bool limitMass, bool easyMode)
    {
        Randomize(DenizenPrefab("Denizen_Hunter"));
        // Changed after Randomize, so the region is read when the swap happens. Each case is one
        // condition under which a Hunter pick is kept: abyss, the nest, limitMass off, or Easy
        // Mode on.
        CL_EventManager.currentRegion.regionName = region;
        Plugin.limitMass.Value = limitMass;
        Plugin.evilMode.Value = easyMode;
        Assert.Equal("Denizen_Hunter", Swap(DenizenPrefab("Denizen_Crawler")));
    }

    [Fact]
    public void JackPicksAndHunterFacePicksOutsideAbyssAreRerolled()
    {
        Randomize(DenizenPrefab("Denizen_Jack"), DenizenPrefab("Denizen_Roach"));
        // If a Jack pick were kept, 20 Roach results in a row would come up with chance 2^-20. The
        // second pool in silos with limitMass on makes it (1/3)^20 for Hunter and Face.
        for (var i = 0; i < 20; i++) Assert.Equal("Denizen_Roach", Swap(DenizenPrefab("Denizen_Crawler")));
        Randomize(DenizenPrefab("Denizen_Hunter"), DenizenPrefab("Denizen_Face"), DenizenPrefab("Denizen_Roach"));
        for (var i = 0; i < 20; i++) Assert.Equal("Denizen_Roach", Swap(DenizenPrefab("Denizen_Crawler")));
    }

    [Fact]
    public void WeightZeroIsRarelyKeptAgainstOne()
    {
        Randomize(DenizenPrefab("Denizen_Never"), DenizenPrefab("Denizen_Roach"));
        Plugin.prefabs[0].weight.Value = 0f;
        // With weights 0 and 1, at most 10 of 40 swaps may give Denizen_Never. The range allows
        // some, so a zero weight is not required to mean never.
        Assert.InRange(Enumerable.Range(0, 40).Count(_ => Swap(DenizenPrefab("Denizen_Crawler")) == "Denizen_Never"), 0, 10);
    }

    [Fact]
    public void RareItemsAreMostlySwappedForPlainOnesOnlyWhenTrinketsAreRare()
    {
        var perk = ItemPrefab<HandItem>("Item_Perk");
        perk.GetComponent<Item_Object>().itemData.executionModules.Add(new ItemExecutionModule_PerkAdder());
        Randomize(ItemPrefab<HandItem>("Item_Trinket_Lucky"), perk, ItemPrefab<HandItem_Melee_Rapier>("Item_Rapier"), ItemPrefab<HandItem>("Item_Rock"));
        Plugin.rareTrinkets.Value = true;
        var picks = Enumerable.Range(0, 200).Select(_ => Swap(ItemPrefab<HandItem>("Item_Pipe"))).ToList();
        // With even weights and no rule, Item_Rock would take about 50 of 200 picks. At least 150
        // means the trinket, the perk item and the rapier are mostly swapped, and at most 199
        // means at least one of them gets through.
        Assert.InRange(picks.Count(pick => pick == "Item_Rock"), 150, 199);

        Randomize(ItemPrefab<HandItem>("Item_Trinket_Lucky"));
        Plugin.rareTrinkets.Value = false;
        // With rareTrinkets off, a pool holding only the trinket gives the trinket.
        Assert.Equal("Item_Trinket_Lucky", Swap(ItemPrefab<HandItem>("Item_Pipe")));
    }

    [Fact]
    public void GrantedEatenAndLoadedItemsAreNeverSwapped()
    {
        var granted = GrantedItemPrefab();
        Randomize(DenizenPrefab("Denizen_Roach"));

        var food = ItemPrefab<HandItem_Food>("Item_Food");
        food.GetComponent<HandItem_Food>().usedPrefab = ItemPrefab<HandItem>("Item_Wrapper");
        var eaten = UnityEngine.Object.Instantiate(food).GetComponent<HandItem_Food>();
        // Initialize clones the wrapper as the eaten food's leftover, and that leftover must stay.
        eaten.Initialize();
        var player = new GameObject("Player").AddComponent<ENT_Player>();
        // The saved item goes under the player's inventory root and must be kept as it is.
        new ENT_Player.SaveData { inventoryItems = { ItemPrefab<HandItem>("Item_Saved") } }.LoadDataIntoPlayer(player, true);
        var grantedClone = UnityEngine.Object.Instantiate(granted);
        // One frame runs Start for the wrapper, the player's objects and the granted clone
        // together.
        StandIn.RunFrame();

        Assert.True(InScene(eaten.usedObject));
        Assert.Equal("Item_Saved", player.transform.GetComponentsInChildren<Source>().Single().prefab);
        Assert.True(InScene(grantedClone));
    }

    [Fact]
    public void ErrorInSwapIsLoggedAndOriginalStartRuns()
    {
        Randomize(DenizenPrefab("Denizen_Roach"));
        var item = new GameObject("Item_NoData").AddComponent<Item_Object>();
        StandIn.RunFrame();
        Assert.Contains("NullReferenceException", log.ToString());
        Assert.Equal("Item_NoData", item.itemData.itemName);
        Assert.True(InScene(item.gameObject));
    }

    [Fact]
    public void TrinketPickAndGamemodeLoadLogTrinkets()
    {
        var screen = new GameObject("Screen");
        foreach (var name in new[] { "Compass", "Grip", "Lantern" })
        {
            var trinket = ScriptableObject.CreateInstance<Trinket>();
            trinket.name = name;
            screen.AddComponent<UI_TrinketPicker>().SelectTrinket(trinket);
        }
        // Each pick logs how many trinkets are saved for the gamemode, then their names, so after
        // the third pick the tail shows 3 and all three names.
        Assert.EndsWith("] 3 Trinkets found\n[Info   :White Knuckle Randomizer] Compass\n[Info   :White Knuckle Randomizer] Grip\n[Info   :White Knuckle Randomizer] Lantern\n", log.ToString());
        var gamemodeScreen = screen.AddComponent<UI_GamemodeScreen>();
        gamemodeScreen.gamemode = CL_GameManager.gamemode;
        gamemodeScreen.LoadGamemode();
        // Loading the gamemode logs its name and then the same trinket list.
        Assert.EndsWith("] Loading gamemode Campaign\n[Info   :White Knuckle Randomizer] Compass\n[Info   :White Knuckle Randomizer] Grip\n[Info   :White Knuckle Randomizer] Lantern\n", log.ToString());
    }

    [Fact]
    public void DestroyedPluginIsReaddedToFirstRoot_OrUnpatchesWhenThatFails()
    {
        var host = new GameObject("Plugin Host");
        host.AddComponent<Plugin>();
        // In the stub, OnDestroy runs inside this call. The plug-in is expected to come back on
        // the first root with no fatal log.
        UnityEngine.Object.Destroy(host);
        // Roots keep scene order and include objects left by earlier tests. Until the next
        // RunFrame they also include the destroyed host.
        var first = SceneManager.GetActiveScene().GetRootGameObjects()[0];
        Assert.NotNull(first.GetComponent<Plugin>());
        Assert.DoesNotContain("Plugin is being Destroyed", log.ToString());

        // Captured before the second destroy so the finally block can check the patches.
        var start = AccessTools.Method(typeof(Denizen), "Start");
        try
        {
            // This destroy is expected to end with the fatal log and every patch on Denizen.Start
            // removed.
            UnityEngine.Object.Destroy(first);
            Assert.Contains("[Fatal  :White Knuckle Randomizer] Plugin is being Destroyed", log.ToString());
            Assert.Empty(Harmony.GetPatchInfo(start).Owners);
        }
        finally
        {
            // The frame clears destroyed objects from the scene. If the patches are gone they are
            // applied again, so later tests still run against a patched game.
            StandIn.RunFrame();
            if (Harmony.GetPatchInfo(start).Owners.Count == 0) new Harmony("whiteknucklerandomizermod").PatchAll(typeof(Plugin).Assembly);
        }
    }
}

// Does the host's part, which BepInEx and the game do: loads the plug-in, then plays one short
// session on the stand-ins. Arguments: [region name] [off].
using System;
using System.Linq;
using UnityEngine;
using WhiteKnuckleRandomizer;

var region = args.Length > 0 ? args[0] : "silos";
var randomize = !(args.Length > 1 && args[1] == "off");

// BepInEx: the plug-in's object in the active scene.
var pluginObject = new GameObject("BepInEx_Manager");
pluginObject.AddComponent<Plugin>();

// The game's asset database.
GameObject ItemPrefab<T>(string name) where T : HandItem, new()
{
    var prefab = StandIn.Prefab(name);
    prefab.AddComponent<Item_Object>().itemData = new Item { itemName = name };
    prefab.AddComponent<T>();
    return prefab;
}
GameObject DenizenPrefab(string name)
{
    var prefab = StandIn.Prefab(name);
    prefab.AddComponent<Denizen>();
    return prefab;
}
var database = CL_AssetManager.baseDatabase;
var pipe = ItemPrefab<HandItem>("Item_Pipe");
var perk = ItemPrefab<HandItem>("Item_Injector");
perk.GetComponent<Item_Object>().itemData.executionModules.Add(new ItemExecutionModule_PerkAdder());
var rapier = ItemPrefab<HandItem_Melee_Rapier>("Item_Rapier");
var food = ItemPrefab<HandItem_Food>("Item_Food_Bar");
food.GetComponent<HandItem_Food>().usedPrefab = ItemPrefab<HandItem>("Item_Food_Wrapper");
var granted = ItemPrefab<HandItem>("Item_Trinket_Compass");
database.itemPrefabs.AddRange(new[] { pipe, perk, rapier, food, granted });
foreach (var name in new[] { "Denizen_Hunter", "Denizen_Face", "Denizen_Jack", "Denizen_Mother", "Denizen_Roach" })
    database.denizenPrefabs.Add(DenizenPrefab(name));
foreach (var name in new[] { "Compass", "Grip", "Lantern" })
{
    var trinket = ScriptableObject.CreateInstance<Trinket>();
    trinket.name = name;
    database.trinketAssets.Add(trinket);
}
database.trinketAssets[0].itemsToGrant.Add(granted.GetComponent<Item_Object>());

// The gamemode screen fills its settings twice; the player picks trinkets and loads the gamemode.
var gamemode = ScriptableObject.CreateInstance<M_Gamemode>();
gamemode.gamemodeName = "Campaign";
CL_GameManager.gamemode = gamemode;
var screen = new GameObject("Gamemode Screen");
var panel = screen.AddComponent<UI_GamemodeScreen_Panel>();
panel.gamemode = gamemode;
panel.FillSettings();
panel.FillSettings();
Console.WriteLine("Gamemode settings: " + string.Join(", ", panel.settingEntries));
var picker = screen.AddComponent<UI_TrinketPicker>();
foreach (var trinket in database.trinketAssets) picker.SelectTrinket(trinket);
var gamemodeScreen = screen.AddComponent<UI_GamemodeScreen>();
gamemodeScreen.gamemode = gamemode;
gamemodeScreen.LoadGamemode();

// A first game start, then the player's choice of the Randomizer setting and a second start.
var manager = new GameObject("Game Manager");
manager.AddComponent<CL_GameManager>();
StandIn.RunFrame();
if (randomize) StatManager.saveData.activeSettings[gamemode.gamemodeName] = new() { "rndm" };
UnityEngine.Object.Destroy(manager);
new GameObject("Game Manager").AddComponent<CL_GameManager>();
StandIn.RunFrame();

// The level: a save loaded into the player, food eaten, items and denizens spawned in the region.
CL_EventManager.currentRegion = new M_Region { regionName = region };
var player = new GameObject("Player").AddComponent<ENT_Player>();
new ENT_Player.SaveData { inventoryItems = { pipe, rapier } }.LoadDataIntoPlayer(player, true);
var eaten = UnityEngine.Object.Instantiate(food).GetComponent<HandItem_Food>();
eaten.transform.parent = player.transform;
eaten.Initialize();
var spawns = new[] { pipe, perk, rapier, granted }.Concat(database.denizenPrefabs).ToArray();
for (var i = 0; i < spawns.Length; i++)
    UnityEngine.Object.Instantiate(spawns[i]).transform.position = new Vector3(i * 10, 0, 0);
StandIn.RunFrame();

Console.WriteLine($"Scene in region {region}:");
foreach (var transform in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
    .SelectMany(root => root.transform.GetComponentsInChildren<Transform>()))
{
    var components = transform.gameObject.GetComponents(typeof(Component)).Skip(1).Select(c => c.GetType().Name);
    Console.WriteLine($"  {transform.name} [{string.Join(", ", components)}] at {transform.position}");
}

// The plug-in's object is destroyed while its scene is loaded.
UnityEngine.Object.Destroy(pluginObject);
var host = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
    .FirstOrDefault(root => root.GetComponent<Plugin>() != null);
Console.WriteLine($"Plugin now sits on: {host?.name ?? "nothing"}");

// Plays the host: BepInEx loads the plug-in, the game starts, and a player researches, builds,
// feeds and clicks. Every figure printed is read off the game's state.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DSPTrashBuilding;
using UnityEngine;
using UnityEngine.UI;

// 1. BepInEx adds the plug-in to a GameObject; Unity calls its Awake.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// 2. The game loads its data (LDBTool adds the trash building) and a new game starts.
GameHost.LoadGame();
GameHost.NewGame();
ItemProto item = LDB.items.Select(11999);
RecipeProto recipe = LDB.recipes.Select(11998);
ModelProto model = LDB.models.modelArray[item.ModelIndex];
string config = Path.Combine(Paths.ConfigPath, "LDBTool", "LDBTool.CustomID.cfg");
Console.WriteLine($"== item {item.ID} {item.Name}: model {model.ID} {model.Name}, legacy alias 714 -> {LDB.models.modelArray[714]?.Name}");
Console.WriteLine($"   {config}: {File.ReadAllLines(config).First(line => line.StartsWith("DSPTrashCanModel"))}");
Console.WriteLine($"   prefab: storage {model.prefabDesc.storageCol}x{model.prefabDesc.storageRow}, sorter slots {model.prefabDesc.slotPoses.Length}, mesh {model.prefabDesc.mesh.name}");
Console.WriteLine($"   replicator grid {item.GridIndex}, recipe grid {recipe.GridIndex}, pre-tech {recipe.preTech?.name}");
for (int category = 0; category < 16; category++)
{
    for (int slot = 0; slot < 16; slot++)
    {
        if (UIBuildMenu.protos[category, slot] == item)
        {
            Console.WriteLine($"   build bar: category {category} slot {slot}, BuildIndex {item.BuildIndex}");
        }
    }
}
ItemProto iconOwner = LDB.items.dataArray.First(other => other.iconSprite == item.iconSprite);
Console.WriteLine($"   icon: {item.iconSprite.texture.width}x{item.iconSprite.texture.height}, first shown by item {iconOwner.ID}; recipe icon the same: {recipe.iconSprite == item.iconSprite}");

// 3. The player researches Automatic Metallurgy; a frame passes.
GameMain.history.UnlockTech(1401);
Console.WriteLine($"== tech 1401 researched: recipe 11998 unlocked {GameMain.history.recipeUnlocked.Contains(11998)}");
MonoBehaviour.RunFrame();
Console.WriteLine($"   after a frame: recipe 11998 unlocked {GameMain.history.recipeUnlocked.Contains(11998)}");

// 4. The player places a trash can and a Storage Mk.I.
StorageComponent trash = GameHost.PlaceBuilding(11999);
StorageComponent box = GameHost.PlaceBuilding(2101);

// 5. Sorters and belts feed both, with iron ingots (1101) and accumulators (2206).
void Feed(string what)
{
    Console.WriteLine($"== {what}");
    foreach (StorageComponent storage in new[] { trash, box })
    {
        string name = storage == trash ? "trash can" : "Storage Mk.I";
        Cargo cargo = new Cargo { item = 2206, stack = 2 };
        int a = storage.AddItem(1101, 30, 0, out _);
        int b = storage.AddItemFiltered(1101, 20, 0, out _);
        int c = storage.AddItemFilteredBanOnly(2206, 5, 0, out _);
        bool d = storage.AddCargo(ref cargo);
        string held = string.Join(", ", storage.grids.Where(g => g.count > 0).GroupBy(g => g.itemId).Select(g => g.Key + " x" + g.Sum(x => x.count)));
        Console.WriteLine($"   {name}: AddItem 1101 took {a}/30, AddItemFiltered 1101 {b}/20, AddItemFilteredBanOnly 2206 {c}/5, AddCargo 2206 {(d ? "taken" : "refused")}; holds [{held}]");
    }
}
Feed("feeding (block list, no filter)");
trash.grids[0].filter = 1101;
Feed("feeding with a filter of 1101 on the trash can (block list)");

// 6. The player opens the trash can's window, clicks the mode button, moves the slider, then
//    switches the window to the Storage Mk.I.
UIStorageWindow window = GameHost.CreateStorageWindow();
void Show(string what)
{
    Material grid = (Material)typeof(UIStorageGrid).GetField("bgImageMat", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window.storageUI);
    StorageComponent shown = window.factory.factoryStorage.storagePool[window.storageId];
    string labels = string.Join(" | ", window.windowTrans.GetComponentsInChildren<Text>(true).Select(text => text.text));
    Console.WriteLine($"== {what}");
    Console.WriteLine($"   labels [{labels}], slider {window.bansSlider.minValue}..{window.bansSlider.maxValue} at {window.bansSlider.value}");
    Console.WriteLine($"   storage {shown.id}: size {shown.size}, type {shown.type}, bans {shown.bans}, _Bans {grid.GetFloat("_Bans")}, editable filters {window.storageUI.editableFilter}");
}
GameHost.OpenStorageWindow(window, trash);
Show("window open on the trash can");
window.bansButton.button.onClick.Invoke();
Show("mode button clicked");
Feed("feeding in allow-list mode");
window.bansSlider.value = 0f;
window.OnBansSliderValueChange(window.bansSlider.value);
Show("slider moved to 0");
window.storageId = box.id;
window.OnStorageIdChange();
box.SetBans(3);
MonoBehaviour.RunFrame();
Show("window switched to the Storage Mk.I (3 slots banned), a frame later");

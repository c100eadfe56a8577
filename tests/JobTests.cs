/*
 * Each test checks one job of the plug-in against the single game that GameFixture loads, because
 * xUnit builds one fixture for the "game" collection and runs that collection's tests one at a
 * time. The loaded tables, the history, the storage window and the captured log therefore carry
 * over from test to test. Tests that need fresh storage place new buildings with GameHost, and
 * tests that need a clean history start a new game first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DSPTrashBuilding.Tests
{
    // One test for each job of the plug-in, reached as the game reaches it.
    [Collection("game")]
    public sealed class JobTests
    {
        /// <summary>
        /// This is the same fixture instance that every test class in the "game" collection
        /// receives.
        /// </summary>
        private readonly GameFixture game;

        public JobTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void LoadPatchesTheGameAndQueuesTheTrashBuilding()
        {
            // These are the methods the plug-in must have patched. Harmony's GetPatchInfo gives
            // null for a method that has no patches, so an unpatched target fails the test with an
            // exception rather than a failed assertion.
            MethodBase[] targets =
            {
                AccessTools.Method(typeof(Resources), "Load", new[] { typeof(string), typeof(Type) }),
                AccessTools.Method(typeof(StorageComponent), "AddItem"),
                AccessTools.Method(typeof(StorageComponent), "AddItemFiltered"),
                AccessTools.Method(typeof(StorageComponent), "AddItemFilteredBanOnly"),
                AccessTools.Method(typeof(StorageComponent), "AddCargo"),
                AccessTools.Method(typeof(UIStorageWindow), "_OnOpen"),
                AccessTools.Method(typeof(UIStorageWindow), "OnStorageIdChange"),
                AccessTools.Method(typeof(UIStorageWindow), "_OnUpdate"),
                AccessTools.Method(typeof(UIStorageWindow), "OnBansSliderValueChange"),
                AccessTools.Method(typeof(UIStorageGrid), "SetStorageBansDisplay")
            };
            foreach (MethodBase target in targets)
            {
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target).Owners);
            }
            // The result 11999 ties the recipe to the item. The log line is found because the
            // fixture redirected Console to its StringWriter before the plug-in was added.
            Assert.Equal("垃圾桶", game.Item.Name);
            Assert.Equal(new[] { 11999 }, game.Recipe.Results);
            Assert.Equal("DSPTrashCanModel", game.Model.Name);
            Assert.Contains("DSP Trash Building 1.2.3 loaded.", game.Log.ToString());
        }

        [Fact]
        public void RegisterTakesFreeIdsAndTheAutomaticMetallurgyTech()
        {
            // Six vanilla models (IDs 1 to 6); vanilla recipes hold grid slots 2814 and 2813.
            Assert.Equal(7, game.Model.ID);
            // The config file lies under the temporary ConfigPath that the fixture made, so each
            // run reads a file written by this run. Model 7 is the first ID above the six vanilla
            // ones. Grid slot 2812 is the first slot below the vanilla recipes' 2814 and 2813.
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "LDBTool", "LDBTool.CustomID.cfg"));
            Assert.Matches(@"\[Model\]\s+DSPTrashCanModel = 7", config);
            Assert.Equal(2812, game.Item.GridIndex);
            Assert.Equal(2812, game.Recipe.GridIndex);
            Assert.Same(LDB.techs.Select(1401), game.Recipe.preTech);
        }

        [Fact]
        public void BuildModelMakesATaperedCanWithStorageSlotsAndTheDonorsLook()
        {
            // The prefab is fetched through the patched Resources.Load, and the test expects that
            // loader to give nothing for the "-cl" path.
            GameObject prefab = Resources.Load<GameObject>("assets/dsptrashcan/building/trashcan");
            PrefabDesc desc = game.Model.prefabDesc;
            Assert.Same(prefab, desc.prefab);
            Assert.Null(Resources.Load<GameObject>("assets/dsptrashcan/building/trashcan-cl"));
            // 10 columns by 2 rows makes 20 slots, which is the size the window test expects. The
            // slot poses are copied from item 2101, and the flags and the single LOD are checked
            // so the can keeps no accumulator behaviour.
            Assert.True(desc.isStorage);
            Assert.Equal(new[] { 10, 2 }, new[] { desc.storageCol, desc.storageRow });
            Assert.Equal(LDB.items.Select(2101).prefabDesc.slotPoses.Length, desc.slotPoses.Length);
            Assert.False(desc.isAccumulator);
            Assert.Equal(1, desc.lodCount);
            Assert.Equal("trash-body-texture", prefab.GetComponent<MeshRenderer>().sharedMaterials[0].GetTexture("_MainTex").name);

            // The accumulator's 2 x 3.2 x 2 box: 112% wide at the bottom, 78% at the top, 90% high.
            Vector3[] vertices = desc.mesh.vertices;
            // The box is 2 wide, so its half-width is 1: 1 × 1.12 = 1.12 at the bottom and 1 ×
            // 0.78 = 0.78 at the top. The height is 3.2 × 0.9 = 2.88, so filtering for y > 2.8
            // picks only the top ring.
            Assert.Equal(1.12f, vertices.Where(v => v.y < 0.1f).Max(v => v.x), 3);
            Assert.Equal(0.78f, vertices.Where(v => v.y > 2.8f).Max(v => v.x), 3);
            Assert.Equal(2.88f, vertices.Max(v => v.y), 3);

            // Both the new ID and ID 714 must resolve to the same model object and the same
            // PrefabDesc.
            foreach (int id in new[] { game.Model.ID, 714 })
            {
                Assert.Same(game.Model, LDB.models.modelArray[id]);
                Assert.Same(desc, PlanetFactory.PrefabDescByModelIndex[id]);
            }
            Assert.Contains(prefab, VFPreload.saved);
        }

        [Fact]
        public void IconFallsBackToTheDonorsIconForItemAndRecipe()
        {
            // The stand-in camera draws nothing, so the rendered icon is empty.
            Sprite donorIcon = LDB.items.Select(2206).iconSprite;
            // Assert.Same requires the item and the recipe to hold the very Sprite object of item
            // 2206, not a copy of it.
            Assert.Same(donorIcon, game.Item.iconSprite);
            Assert.Same(donorIcon, game.Recipe.iconSprite);
        }

        [Fact]
        public void BuildBarTakesTheFirstFreeStorageSlotAndTheTablesKnowTheItem()
        {
            // A BuildIndex is category × 100 + slot, so 404 means protos[4, 4]. The stack size of
            // 50 is written into the game's per-item table.
            Assert.Same(game.Item, UIBuildMenu.protos[4, 4]);
            Assert.Equal(404, game.Item.BuildIndex);
            Assert.Equal(50, StorageComponent.itemStackCount[11999]);
        }

        [Fact]
        public void UnlockComesWithAutomaticMetallurgyOncePerHistory()
        {
            // NewGame gives a history in which tech 1401 is locked. RunFrame lets the plug-in's
            // per-frame code run, and the recipe must not appear until the tech is unlocked.
            GameHost.NewGame();
            MonoBehaviour.RunFrame();
            Assert.DoesNotContain(11998, GameMain.history.recipeUnlocked);
            GameMain.history.UnlockTech(1401);
            MonoBehaviour.RunFrame();
            Assert.Contains(11998, GameMain.history.recipeUnlocked);

            // When the recipe is removed after it was granted, the next frame does not add it
            // back, so the grant happens only once per history.
            GameMain.history.recipeUnlocked.Remove(11998);
            MonoBehaviour.RunFrame();
            Assert.DoesNotContain(11998, GameMain.history.recipeUnlocked);

            // A new history gets the grant again once tech 1401 is unlocked.
            GameHost.NewGame();
            GameMain.history.UnlockTech(1401);
            MonoBehaviour.RunFrame();
            Assert.Contains(11998, GameMain.history.recipeUnlocked);
        }

        [Fact]
        public void TrashCanDestroysWhatItTakesAndBlocksFilteredItems()
        {
            StorageComponent trash = GameHost.PlaceBuilding(11999);
            StorageComponent box = GameHost.PlaceBuilding(2101);
            Cargo cargo = new Cargo { item = 2206, stack = 2 };
            // The trash can reports all 30 items as taken and empties the cargo, yet it stores
            // nothing, as the check on every grid further down shows.
            Assert.Equal(30, trash.AddItem(1101, 30, 0, out _));
            Assert.True(trash.AddCargo(ref cargo));
            Assert.Equal(0, cargo.stack);

            // The default bans value of 0 makes the grid filters a block list. The filtered item
            // 1101 is refused: nothing is taken and the out value gives back the whole 4 passed
            // in. The unfiltered item 2206 is taken in full.
            trash.grids[0].filter = 1101;
            Assert.Equal(0, trash.AddItemFiltered(1101, 10, 4, out int remainInc));
            Assert.Equal(4, remainInc);
            Assert.Equal(5, trash.AddItemFilteredBanOnly(2206, 5, 0, out _));
            Assert.All(trash.grids, grid => Assert.Equal(0, grid.count));

            // A plain box of item 2101 still stores the items, so the patches act only on the
            // trash can.
            Assert.Equal(30, box.AddItem(1101, 30, 0, out _));
            Assert.Equal(30, box.grids.Sum(grid => grid.count));
        }

        [Fact]
        public void WindowTurnsTheCapacityRowIntoTheModeRow()
        {
            StorageComponent trash = GameHost.PlaceBuilding(11999);
            // Opening the window resets the size of 10 back to 20 (10 × 2) and marks the storage
            // as Trash. It also turns the capacity row into a two-position block-list/allow-list
            // switch.
            trash.SetSize(10);
            GameHost.OpenStorageWindow(game.Window, trash);
            Assert.Equal(20, trash.size);
            Assert.Equal(EStorageType.Trash, trash.type);
            Assert.True(game.Window.storageUI.editableFilter);
            Assert.True(game.Window.storageUI.allowFilterIcon);
            Assert.Equal("黑白名单", game.RowLabel);
            Assert.Equal("黑名单", game.Window.bansValueText.text);
            Assert.Equal(new[] { 0f, 1f }, new[] { game.Window.bansSlider.minValue, game.Window.bansSlider.maxValue });

            // Bans 1 shows the allow-list text. The grid's _Bans shading stays at 0, whereas a
            // plain box shades by its bans value.
            trash.SetBans(1);
            game.Window._OnUpdate();
            Assert.Equal("白名单", game.Window.bansValueText.text);
            Assert.Equal(0f, game.BansShading);
        }

        [Fact]
        public void ModeButtonAndSliderSwitchBlockAndAllowList()
        {
            StorageComponent trash = GameHost.PlaceBuilding(11999);
            GameHost.OpenStorageWindow(game.Window, trash);
            // Each click toggles bans between 0 and 1 and moves the text and the slider with it.
            game.Window.bansButton.button.onClick.Invoke();
            Assert.Equal(1, trash.bans);
            Assert.Equal("白名单", game.Window.bansValueText.text);
            Assert.Equal(1f, game.Window.bansSlider.value);
            game.Window.bansButton.button.onClick.Invoke();
            Assert.Equal(0, trash.bans);

            // A slider value of 0.5 already counts as the allow list, and 0.4 counts as the block
            // list.
            game.Window.OnBansSliderValueChange(0.5f);
            Assert.Equal(1, trash.bans);
            game.Window.OnBansSliderValueChange(0.4f);
            Assert.Equal(0, trash.bans);

            // While the window's private eventLock is set, a slider change is ignored, so bans
            // stays 0. The lock is cleared again before the assertion because the window is shared
            // with later tests.
            FieldInfo eventLock = typeof(UIStorageWindow).GetField("eventLock", BindingFlags.NonPublic | BindingFlags.Instance);
            eventLock.SetValue(game.Window, true);
            game.Window.OnBansSliderValueChange(1f);
            eventLock.SetValue(game.Window, false);
            Assert.Equal(0, trash.bans);
        }
    }
}

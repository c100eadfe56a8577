/*
 * These tests cover the edge cases behind the jobs: allow-list filtering, inputs that pass through
 * to the game, and the window switching back to a plain box. They also cover how registration
 * reacts to taken IDs, taken grid slots, taken build slots and missing techs. The registration
 * checks use ChangeData, which edits the shared LDB tables, re-runs one of LDBTool's actions and
 * checks the result. It then restores the tables and runs the action again, so later tests see the
 * original registration.
 */
using System;
using System.Linq;
using Xunit;
using xiaoye97;

namespace DSPTrashBuilding.Tests
{
    // The rules and branches that the jobs rest on.
    [Collection("game")]
    public sealed class RuleTests
    {
        private readonly GameFixture game;

        public RuleTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void AllowListTakesOnlyFilteredItemsAndARefusedCargoIsKept()
        {
            // With bans 1 the filter on grid 3 turns into an allow list. The unfiltered item 1101
            // is refused, and the filtered item 2206 is taken yet still destroyed, so every grid
            // stays empty.
            StorageComponent trash = GameHost.PlaceBuilding(11999);
            trash.grids[3].filter = 2206;
            trash.SetBans(1);
            Assert.Equal(0, trash.AddItem(1101, 10, 0, out _));
            Assert.Equal(10, trash.AddItem(2206, 10, 0, out _));
            // A refused cargo makes AddCargo return false and leaves the cargo's item and stack
            // untouched.
            Cargo cargo = new Cargo { item = 1101, stack = 3 };
            Assert.False(trash.AddCargo(ref cargo));
            Assert.Equal(1101, cargo.item);
            Assert.Equal(3, cargo.stack);
            Assert.All(trash.grids, grid => Assert.Equal(0, grid.count));
        }

        [Fact]
        public void NoItemAndThePlayersInventoryFallThroughToTheGame()
        {
            StorageComponent trash = GameHost.PlaceBuilding(11999);
            trash.SetBans(1);
            // Item 0 is refused and takes nothing, even under an allow list.
            Assert.Equal(0, trash.AddItem(0, 5, 0, out _));

            StorageComponent inventory = GameHost.PlaceBuilding(11999);
            // With isPlayerInventory set, the trash rules are skipped and the 10 items land in
            // grid 0 as usual.
            inventory.isPlayerInventory = true;
            Assert.Equal(10, inventory.AddItem(1101, 10, 0, out _));
            Assert.Equal(10, inventory.grids[0].count);
        }

        [Fact]
        public void WindowGivesAPlainStorageItsOwnRowBack()
        {
            StorageComponent trash = GameHost.PlaceBuilding(11999);
            StorageComponent box = GameHost.PlaceBuilding(2101);
            box.SetBans(3);
            GameHost.OpenStorageWindow(game.Window, trash);
            // Switching the open window from the trash can to a box brings back the vanilla row:
            // the capacity label, the numeric value, a maximum of 30, shading by the bans value of
            // 3 and fixed filters. The box keeps the Default type.
            game.Window.storageId = box.id;
            game.Window.OnStorageIdChange();
            Assert.Equal("容量限制", game.RowLabel);
            Assert.Equal("3", game.Window.bansValueText.text);
            Assert.Equal(30f, game.Window.bansSlider.maxValue);
            Assert.Equal(3f, game.Window.bansSlider.value);
            Assert.False(game.Window.storageUI.editableFilter);
            Assert.False(game.Window.storageUI.allowFilterIcon);
            Assert.Equal(3f, game.BansShading);
            Assert.Equal(EStorageType.Default, box.type);
        }

        [Fact]
        public void ModelIdSkipsIdsAlreadyUsed()
        {
            // With a model of ID 8 present, the re-run gives 9 and rewrites the config file. Once
            // the original tables are restored, the re-run gives 7 again, so the trash model's own
            // entry does not block its ID.
            ChangeData(() => LDB.models.dataArray = LDB.models.dataArray.Append(new ModelProto { ID = 8 }).ToArray(), LDBTool.PreAddDataAction, () =>
            {
                Assert.Equal(9, game.Item.ModelIndex);
                Assert.Contains("DSPTrashCanModel = 9", System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "LDBTool", "LDBTool.CustomID.cfg")));
            });
            Assert.Equal(7, game.Item.ModelIndex);
        }

        [Fact]
        public void GridSlotSkipsSlotsAlreadyUsed()
        {
            ChangeData(() =>
            {
                // The grid indices are cleared so the re-run assigns them afresh. The extra recipe
                // takes 2812, so the next slot down, 2811, is chosen.
                game.Item.GridIndex = 0;
                game.Recipe.GridIndex = 0;
                LDB.recipes.dataArray = LDB.recipes.dataArray.Append(new RecipeProto { ID = 99, GridIndex = 2812 }).ToArray();
            }, LDBTool.PreAddDataAction, () => Assert.Equal(2811, game.Item.GridIndex));
        }

        [Fact]
        public void TechIsMatchedByExactNameBeforeALooseOneAndStaysLockedWithoutOne()
        {
            // The loose tech is placed first, yet tech 1401 still wins on its exact name. Without
            // 1401, the loose tech is used. With neither, preTech is reset to null beforehand so
            // the null result comes from the re-run, and a warning is logged.
            TechProto loose = new TechProto { ID = 1300, Name = "高级冶金", name = "Advanced Metallurgy" };
            TechProto electromagnetism = LDB.techs.Select(1001);
            ChangeData(() => LDB.techs.dataArray = LDB.techs.dataArray.Prepend(loose).ToArray(), LDBTool.PreAddDataAction,
                () => Assert.Same(LDB.techs.Select(1401), game.Recipe.preTech));
            ChangeData(() => LDB.techs.dataArray = new[] { electromagnetism, loose }, LDBTool.PreAddDataAction,
                () => Assert.Same(loose, game.Recipe.preTech));
            ChangeData(() =>
            {
                game.Recipe.preTech = null;
                LDB.techs.dataArray = new[] { electromagnetism };
            }, LDBTool.PreAddDataAction, () => Assert.Null(game.Recipe.preTech));
            Assert.Contains("Could not find the 自动化冶金 / Automatic Metallurgy tech; the recipe will remain locked.", game.Log.ToString());
        }

        [Fact]
        public void BuildBarMovesToAnotherCategoryWhenTheStorageOneIsFull()
        {
            // Six items take build indices 404 to 409, which fill slots 4 to 9 of category 4. The
            // re-run of PostAddDataAction therefore moves the trash can to 101, which is protos[1,
            // 1].
            ChangeData(() => LDB.items.dataArray = LDB.items.dataArray.Concat(Enumerable.Range(404, 6).Select(index => new ItemProto { ID = 9000 + index, BuildIndex = index })).ToArray(),
                LDBTool.PostAddDataAction, () =>
                {
                    Assert.Equal(101, game.Item.BuildIndex);
                    Assert.Same(game.Item, UIBuildMenu.protos[1, 1]);
                });
            // ChangeData restores only the four data arrays, so the build-menu slot that the step
            // set is cleared here.
            UIBuildMenu.protos[1, 1] = null;
            Assert.Equal(404, game.Item.BuildIndex);
        }

        // Runs one of LDBTool's actions on changed game data, then on the data as it was.
        private static void ChangeData(Action change, Action step, Action check)
        {
            // Only the array references are saved, which is enough because each change assigns new
            // arrays. Fields changed on protos, such as GridIndex or preTech, are recomputed by
            // the second run of the step in the finally block. That block also runs when the check
            // fails.
            ModelProto[] models = LDB.models.dataArray;
            ItemProto[] items = LDB.items.dataArray;
            RecipeProto[] recipes = LDB.recipes.dataArray;
            TechProto[] techs = LDB.techs.dataArray;
            try
            {
                change();
                step();
                check();
            }
            finally
            {
                LDB.models.dataArray = models;
                LDB.items.dataArray = items;
                LDB.recipes.dataArray = recipes;
                LDB.techs.dataArray = techs;
                step();
            }
        }
    }
}

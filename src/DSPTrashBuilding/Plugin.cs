/*
 * Registers a buildable trash-can building with the game's proto databases through LDBTool and
 * keeps it wired into the game's runtime lookup tables. Awake applies Harmony patches, queues a
 * model, an item and a recipe, and hooks two LDBTool callbacks. The pre-add callback picks a free
 * model ID, a replicator grid slot and a prerequisite tech. The post-add callback then preloads
 * the protos, fills the model and PrefabDesc arrays, registers assets, syncs storage tables and
 * places the item on the build bar. Update later unlocks the recipe once the chosen tech is
 * researched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace DSPTrashBuilding
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(LdbToolGuid)]
    [BepInProcess("DSPGAME.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.dsptrashcan.building";
        public const string Name = "DSP Trash Building";
        public const string Version = "1.2.3";
        public const string LdbToolGuid = "me.xiaoye97.plugin.Dyson.LDBTool";

        /// <summary>
        /// Set in Awake; the static proto and ID fields below are shared by the pre-add, post-add
        /// and per-frame steps, so later steps read what earlier ones chose.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Filled from the protos right after they are queued; ModelId is overwritten again by
        /// ChooseModelId.
        /// </summary>
        internal static int ItemId;
        internal static int ModelId;
        internal static int RecipeId;
        internal const int LegacyModelId = 714; // alias kept so older saves still resolve the model

        internal static ItemProto TrashItem;
        internal static ModelProto TrashModel;
        internal static RecipeProto TrashRecipe;
        /// <summary>
        /// Stays null and zero when no matching tech is found, which keeps Update from ever
        /// unlocking the recipe.
        /// </summary>
        internal static TechProto AutomationTech;
        internal static int AutomationTechId;

        /// <summary>
        /// Static, so a second plugin instance in the same process does not queue the protos twice.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Remembers which history object already received the unlock, so it is issued once per
        /// loaded game rather than every frame.
        /// </summary>
        private GameHistoryData unlockedHistory;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // A patching failure is only logged; the protos are still registered below.
            try
            {
                new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            }
            catch (Exception ex)
            {
                Logger.LogError("Harmony patching failed: " + ex);
            }

            RegisterProtos();
            // Both handlers must be attached before LDBTool runs its data pass, or the pre-add
            // choices and post-add setup are skipped.
            LDBTool.PreAddDataAction += OnPreAddData;
            LDBTool.PostAddDataAction += OnPostAddData;
            Logger.LogInfo("DSP Trash Building " + Version + " loaded.");
        }

        private void Update()
        {
            // Both IDs must be resolved; AutomationTechId stays 0 when ChoosePreTech finds no
            // tech, so this returns every frame in that case.
            if (RecipeId <= 0 || AutomationTechId <= 0)
            {
                return;
            }
            try
            {
                GameHistoryData history = GameMain.history;
                if (history == null || !history.TechUnlocked(AutomationTechId))
                {
                    return;
                }
                // Loading another save yields a different history object, which makes the unlock
                // run again for that save.
                if (history != unlockedHistory)
                {
                    history.UnlockRecipe(RecipeId);
                    unlockedHistory = history;
                    Logger.LogInfo("Unlocked the trash building recipe through tech " + AutomationTechId + ".");
                }
            }
            catch
            {
                // Keep checking. Saves and DSP versions can expose different history states.
            }
        }

        private void RegisterProtos()
        {
            // Queuing the same protos twice with LDBTool would add duplicate entries.
            if (registered)
            {
                return;
            }
            registered = true;

            TrashModel = new ModelProto();
            TrashModel.ID = 0; // LDB Tool assigns the next free ID during PreAddProto.
            TrashModel.Name = "DSPTrashCanModel";
            TrashModel.PrefabPath = TrashCanPrefab.FakePrefabPath;
            TrashModel.RendererType = 0;
            TrashModel.HpMax = 200;
            LDBTool.PreAddProto(TrashModel);
            // Read back after PreAddProto because LDBTool may have replaced the 0 placeholder;
            // ChooseModelId can still change it later.
            ModelId = TrashModel.ID;

            TrashItem = new ItemProto();
            TrashItem.ID = 11999;
            TrashItem.Name = "垃圾桶";
            TrashItem.Description = "销毁由分拣器送入的物品。\n点击建筑可配置黑白名单。\nDestroys items inserted by sorters; click the building to configure a block/allow list.";
            TrashItem.Type = EItemType.Production;
            TrashItem.StackSize = 50;
            TrashItem.IconPath = TrashCanPrefab.FakeIconPath;
            TrashItem.IconTag = "";
            // Starting grid value only; ChooseGridIndex replaces it with a slot that no other item
            // or recipe uses.
            TrashItem.GridIndex = 2814;
            TrashItem.DescFields = new[] { 22, 11, 12, 1 };
            TrashItem.IsEntity = true;
            TrashItem.CanBuild = true;
            TrashItem.UnlockKey = -1;
            // Provisional link; ChooseModelId rewrites ModelIndex to the ID it finally picks.
            TrashItem.ModelIndex = TrashModel.ID;
            TrashItem.ModelCount = 1;
            TrashItem.BuildMode = 1;
            TrashItem.HpMax = 200;
            TrashItem.SubID = 0;
            LDBTool.PreAddProto(TrashItem);
            ItemId = TrashItem.ID;

            TrashRecipe = new RecipeProto();
            TrashRecipe.ID = 11998;
            TrashRecipe.Name = "垃圾桶";
            TrashRecipe.Description = "销毁由分拣器送入的物品。";
            TrashRecipe.Type = ERecipeType.Assemble;
            TrashRecipe.Handcraft = true;
            TrashRecipe.Explicit = true;
            TrashRecipe.TimeSpend = 60;
            // Each entry pairs by position with ItemCounts, so this recipe takes 4 of item 1101
            // and yields 1 trash item.
            TrashRecipe.Items = new[] { 1101 };
            TrashRecipe.ItemCounts = new[] { 4 };
            TrashRecipe.Results = new[] { TrashItem.ID };
            TrashRecipe.ResultCounts = new[] { 1 };
            TrashRecipe.GridIndex = 2814;
            TrashRecipe.IconPath = TrashCanPrefab.FakeIconPath;
            TrashRecipe.IconTag = "";
            LDBTool.PreAddProto(TrashRecipe);
            RecipeId = TrashRecipe.ID;
        }
        /// <summary>
        /// Runs the three choices in this order inside one try, so an exception in an earlier step
        /// skips the later ones and leaves the provisional values from RegisterProtos.
        /// </summary>
        private static void OnPreAddData()
        {
            try
            {
                ChooseModelId();
                ChooseGridIndex();
                ChoosePreTech();
                Log.LogInfo("Trash building registered: item=" + TrashItem.ID + " model=" + TrashModel.ID + " recipe=" + TrashRecipe.ID + " grid=" + TrashItem.GridIndex);
            }
            catch (Exception ex)
            {
                Log.LogError("OnPreAddData failed: " + ex);
            }
        }
        private static void ChooseModelId()
        {
            // Without a model table there is nothing to compare against, and the ID from
            // RegisterProtos is kept.
            if (LDB.models == null || LDB.models.dataArray == null)
            {
                return;
            }
            ModelProto[] array = LDB.models.dataArray;
            int dataCount = array.Length;
            HashSet<int> usedIds = new HashSet<int>();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] != null)
                {
                    usedIds.Add(array[i].ID);
                }
            }

            int desired = 0;
            // The scan starts at the current table length and checks 64 IDs; for example, with 500
            // entries it tries 500 through 563 and takes the first one no model uses.
            int searchStart = Math.Max(1, dataCount); // leave vanilla-style IDs untouched
            for (int candidate = searchStart; candidate <= searchStart + 63; candidate++)
            {
                if (!usedIds.Contains(candidate))
                {
                    desired = candidate;
                    break;
                }
            }
            if (desired <= 0)
            {
                Log.LogError("Could not find a free model ID.");
                return;
            }

            // The item's ModelIndex must match the model ID, because that index is what placed
            // buildings record.
            TrashModel.ID = desired;
            TrashItem.ModelIndex = desired;
            ModelId = desired;
            PersistModelId(desired);
            Log.LogInfo("Using model ID " + desired + " (vanilla model count " + dataCount + ").");
        }

        // ModelIndex is written into saves. Persist the resolved id in the shared LDBTool.CustomID
        // config file.
        private static void PersistModelId(int id)
        {
            try
            {
                // The true flag makes BepInEx save the file on creation; Bind returns the stored
                // value when the key already exists, otherwise the default id.
                ConfigFile ids = new ConfigFile(Path.Combine(Paths.ConfigPath, "LDBTool", "LDBTool.CustomID.cfg"), true);
                ConfigEntry<int> entry = ids.Bind<int>("Model", "DSPTrashCanModel", id, "Model ID used by DSP Trash Building");
                // Writes only when the stored value differs; for example, a file holding 540 while
                // 541 was picked is overwritten with 541 and saved.
                if (entry.Value != id)
                {
                    entry.Value = id;
                    ids.Save();
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("Could not persist model ID: " + ex.Message);
            }
        }
        private static void ChooseGridIndex()
        {
            // Collects every positive grid index from both items and recipes, since the trash item
            // and its recipe share one index.
            HashSet<int> usedGrids = new HashSet<int>();
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                ItemProto proto = LDB.items.dataArray[i];
                if (proto != null && proto.GridIndex > 0)
                {
                    usedGrids.Add(proto.GridIndex);
                }
            }
            for (int i = 0; i < LDB.recipes.dataArray.Length; i++)
            {
                RecipeProto recipe = LDB.recipes.dataArray[i];
                if (recipe != null && recipe.GridIndex > 0)
                {
                    usedGrids.Add(recipe.GridIndex);
                }
            }

            int selected = 0;
            // Search the higher part of the replicator page first to minimize collisions with added mods.
            for (int page = 8; page >= 1 && selected == 0; page--)
            {
                for (int slot = 14; slot >= 1; slot--)
                {
                    // Pages run from 8 down to 1 and slots from 14 down to 1, so the order is
                    // 2814, 2813 … 2801, then 2714 and so on; the first free value wins and the
                    // outer condition stops the page loop.
                    int candidate = 2000 + page * 100 + slot;
                    if (!usedGrids.Contains(candidate))
                    {
                        selected = candidate;
                        break;
                    }
                }
            }
            if (selected == 0)
            {
                // Used only when all 112 candidates are taken, in which case the index may collide
                // with another entry.
                selected = 2801; // fallback
            }
            TrashItem.GridIndex = selected;
            TrashRecipe.GridIndex = selected;
            Log.LogInfo("Using replicator grid index " + selected + ".");
        }
        private static void ChoosePreTech()
        {
            TechProto tech = FindAutomationMetallurgyTech();
            if (tech == null)
            {
                // The recipe remains real and locked rather than becoming automatically available.
                Log.LogError("Could not find the 自动化冶金 / Automatic Metallurgy tech; the recipe will remain locked.");
                return;
            }
            // Empty arrays replace nulls so code that walks these arrays does not fail; the recipe
            // is not added to them, because Update unlocks it instead.
            if (tech.UnlockRecipes == null)
            {
                tech.UnlockRecipes = new int[0];
            }
            if (tech.unlockRecipeArray == null)
            {
                tech.unlockRecipeArray = new RecipeProto[0];
            }
            // The recipe points at the tech, and AutomationTechId enables the unlock check in
            // Update.
            TrashRecipe.preTech = tech;
            AutomationTech = tech;
            AutomationTechId = tech.ID;
            Log.LogInfo("Linked recipe " + RecipeId + " to tech " + tech.ID + " (" + tech.name + ").");
        }

        private static TechProto FindAutomationMetallurgyTech()
        {
            TechProto[] techs = LDB.techs != null ? LDB.techs.dataArray : null;
            if (techs == null)
            {
                return null;
            }
            // Pass 0 accepts only exact names and pass 1 accepts substrings, so an exact match
            // anywhere beats an earlier loose one. Within a pass the first match in array order is
            // returned.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < techs.Length; i++)
                {
                    TechProto proto = techs[i];
                    if (proto == null || proto.ID <= 0)
                    {
                        continue;
                    }
                    // Both name fields are tested and null becomes empty, so the string helpers
                    // never receive null.
                    string name = proto.Name ?? "";
                    string code = proto.name ?? "";
                    bool match = pass == 0
                        ? IsExactMetallurgyTechName(name) || IsExactMetallurgyTechName(code)
                        : IsLooseMetallurgyTechName(name) || IsLooseMetallurgyTechName(code);
                    if (match)
                    {
                        return proto;
                    }
                }
            }
            return null;
        }

        private static bool IsExactMetallurgyTechName(string value)
        {
            // The two non-Latin forms compare ordinally; only the English form ignores case.
            return value == "自动化冶金" || value == "T自动化冶金" || value.Equals("Automatic Metallurgy", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLooseMetallurgyTechName(string value)
        {
            // Any tech whose name contains either fragment matches, for example "Advanced
            // Metallurgy" in the second pass.
            return value.IndexOf("冶金", StringComparison.Ordinal) >= 0
                || value.IndexOf("Metallurgy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void OnPostAddData()
        {
            try
            {
                // Preload builds prefabDesc, which the reshape, cache and asset steps that follow
                // all read.
                TrashModel.Preload();
                TrashCanPrefab.ReshapeModel(TrashModel.prefabDesc);
                AssignModelEntries();
                FixPrefabDescCache();
                PrefabDesc desc = TrashModel.prefabDesc;
                if (desc == null || desc == PrefabDesc.none)
                {
                    Log.LogError("Trash building prefab failed to load; placing it will not work.");
                }
                else
                {
                    Log.LogInfo("Prefab ready: storage=" + desc.isStorage + " storageSize=" + desc.storageCol + "x" + desc.storageRow +
                                " beltPorts=" + (desc.portPoses != null ? desc.portPoses.Length : 0) +
                                " sorterSlots=" + (desc.slotPoses != null ? desc.slotPoses.Length : 0) +
                                " buildCollider=" + desc.buildCollider.pos);
                }
                // Runs even when the prefab failed to load; RegisterAssets returns at once on a
                // null desc.
                RegisterAssets(desc);

                // Preload needs the item's position in the data array; TrashItem.index is the
                // fallback when the proto is not found there by reference.
                int itemIndex = Array.IndexOf(LDB.items.dataArray, TrashItem);
                if (itemIndex < 0) itemIndex = TrashItem.index;
                TrashItem.Preload(itemIndex);

                int recipeIndex = Array.IndexOf(LDB.recipes.dataArray, TrashRecipe);
                if (recipeIndex < 0) recipeIndex = TrashRecipe.index;
                TrashRecipe.Preload(recipeIndex);

                // Restores the tech link if it is null at this point, so the recipe stays gated by
                // the chosen tech.
                if (AutomationTech != null && TrashRecipe.preTech == null)
                {
                    TrashRecipe.preTech = AutomationTech;
                }
                if (TrashItem.iconSprite == null)
                {
                    Log.LogWarning("Trash building icon was not loaded.");
                }

                SyncStorageTables();
                PlaceBuildBar();
                Log.LogInfo("Post-add setup finished.");
            }
            catch (Exception ex)
            {
                Log.LogError("OnPostAddData failed: " + ex);
            }
        }

        private static void AssignModelEntries()
        {
            if (LDB.models == null)
            {
                return;
            }
            // modelArray is indexed directly by model ID, so the trash model must sit at slot
            // ModelId.
            ModelProto[] modelArray = LDB.models.modelArray;
            if (modelArray == null)
            {
                // A missing array is created at least 728 long so the legacy slot 714 also fits.
                modelArray = new ModelProto[Math.Max(ModelId + 1, 728)];
                LDB.models.modelArray = modelArray;
            }
            else if (ModelId >= modelArray.Length)
            {
                // The extra 64 slots leave room above the model; for example, ModelId 800 in a
                // 728-long array grows it to 864.
                Array.Resize(ref modelArray, ModelId + 64);
                LDB.models.modelArray = modelArray;
            }
            modelArray[ModelId] = TrashModel;

            // Keep the legacy model id usable for older saves when that slot is free.
            if (LegacyModelId != ModelId && LegacyModelId < modelArray.Length)
            {
                ModelProto legacy = modelArray[LegacyModelId];
                // The slot is taken only when it is empty or holds a placeholder with its own ID
                // and no prefab path, so a real model already at 714 is left alone.
                if (legacy == null || (legacy.ID == LegacyModelId && string.IsNullOrEmpty(legacy.PrefabPath)))
                {
                    modelArray[LegacyModelId] = TrashModel;
                    Log.LogInfo("Registered legacy model alias " + LegacyModelId + " for saves from older versions.");
                }
            }
        }

        /// <summary>
        /// True only when AssignModelEntries actually placed the alias, so the cache mirrors the
        /// model array.
        /// </summary>
        private static bool IsLegacyModelAliasActive()
        {
            ModelProto[] modelArray = LDB.models != null ? LDB.models.modelArray : null;
            return modelArray != null && LegacyModelId < modelArray.Length && modelArray[LegacyModelId] == TrashModel;
        }

        private static void FixPrefabDescCache()
        {
            try
            {
                // This cache maps model index to PrefabDesc for placed buildings and must agree
                // with modelArray.
                PrefabDesc[] cache = PlanetFactory.PrefabDescByModelIndex;
                if (cache == null)
                {
                    PlanetFactory.InitPrefabDescArray();
                    cache = PlanetFactory.PrefabDescByModelIndex;
                }
                if (cache == null)
                {
                    Log.LogWarning("PrefabDesc cache is unavailable.");
                    return;
                }
                int target = ModelId;
                if (target < 0)
                {
                    return;
                }
                // Also map the legacy id while its model alias is active.
                bool legacyActive = IsLegacyModelAliasActive();
                // The array must reach the larger of the two indices; for example, ModelId 520
                // with the alias active needs index 714, and a 600-long cache grows to 778.
                int highestIndex = (legacyActive && LegacyModelId > target) ? LegacyModelId : target;
                if (highestIndex >= cache.Length)
                {
                    Array.Resize(ref cache, highestIndex + 64);
                    PlanetFactory.PrefabDescByModelIndex = cache;
                }
                cache[target] = TrashModel.prefabDesc;
                if (legacyActive)
                {
                    cache[LegacyModelId] = TrashModel.prefabDesc;
                }
                Log.LogInfo("PrefabDesc cache entries are ready: " + target + (legacyActive ? " and " + LegacyModelId : ""));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not update the PrefabDesc cache: " + ex.Message);
            }
        }

        // Keep the storage lookup tables in step with the trash building item.
        private static void SyncStorageTables()
        {
            int id = TrashItem.ID;
            // Every lookup table is indexed by item ID, so IDs outside 0..11999 are skipped; each
            // table is also checked for null and length before writing.
            if (id < 0 || id >= 12000) return;
            if (StorageComponent.itemStackCount != null && id < StorageComponent.itemStackCount.Length)
                StorageComponent.itemStackCount[id] = TrashItem.StackSize;
            if (StorageComponent.itemIsFuel != null && id < StorageComponent.itemIsFuel.Length)
                StorageComponent.itemIsFuel[id] = TrashItem.HeatValue > 0;
            if (StorageComponent.itemIsAmmo != null && id < StorageComponent.itemIsAmmo.Length)
                StorageComponent.itemIsAmmo[id] = false;
            if (StorageComponent.itemIsBomb != null && id < StorageComponent.itemIsBomb.Length)
                StorageComponent.itemIsBomb[id] = false;
            if (StorageComponent.itemIsFighter != null && id < StorageComponent.itemIsFighter.Length)
                StorageComponent.itemIsFighter[id] = false;
        }

        private static void PlaceBuildBar()
        {
            // Categories outside 1..12 fall back to category 1 before the free-slot search.
            int category = TrashCanPrefab.PreferredBuildCategory();
            if (category <= 0 || category > 12)
            {
                category = 1;
            }
            int slot = FindFreeSlot(category);
            if (slot == 0)
            {
                // When the preferred category is full, the other categories are tried in order
                // 1..12 and the first with a free slot is used.
                for (int candidateCategory = 1; candidateCategory <= 12; candidateCategory++)
                {
                    if (candidateCategory == category)
                    {
                        continue;
                    }
                    slot = FindFreeSlot(candidateCategory);
                    if (slot != 0)
                    {
                        category = candidateCategory;
                        break;
                    }
                }
            }
            if (slot == 0)
            {
                Log.LogError("No free build-menu slot was found.");
                return;
            }
            // Encodes category and slot in one number, for example category 3 and slot 7 give 307,
            // which FindFreeSlot decodes with / 100 and % 100.
            TrashItem.BuildIndex = category * 100 + slot;
            LDBTool.SetBuildBar(category, slot, TrashItem.ID);
            Log.LogInfo("Build bar placement: category " + category + ", slot " + slot + " (BuildIndex " + TrashItem.BuildIndex + ").");
        }

        private static int FindFreeSlot(int category)
        {
            bool[] used = new bool[10];
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                ItemProto proto = LDB.items.dataArray[i];
                // The trash item itself is ignored, so a BuildIndex it already holds does not
                // block its own slot.
                if (proto == null || proto.ID == ItemId) continue;
                int build = proto.BuildIndex;
                if (build / 100 != category) continue;
                int slot = build % 100;
                // Only slots 1..9 are tracked, and index 0 of the array stays unused.
                if (slot >= 1 && slot <= 9) used[slot] = true;
            }
            // Returns the lowest free slot, or 0 when all nine are taken, which callers treat as
            // "full".
            for (int slot = 1; slot <= 9; slot++)
            {
                if (!used[slot]) return slot;
            }
            return 0;
        }

        private static void RegisterAssets(PrefabDesc pd)
        {
            if (pd == null) return;
            // Each piece goes to a VFPreload method chosen by name and by the runtime type of the
            // argument; null pieces are skipped inside SaveAsset.
            SaveAsset("SaveGameObjectResources", pd.prefab);
            SaveAsset("SaveGameObjectResources", pd.colliderPrefab);
            SaveAsset("SaveObject", pd.mesh);
            SaveAsset("SaveMeshes", pd.meshes);
            SaveAsset("SaveObject", pd.meshCollider);
            SaveAsset("SaveMaterials", pd.materials);
            SaveAsset("SaveMeshes", pd.lodMeshes);
            // The LOD materials are handed over one entry at a time, unlike the materials and LOD
            // meshes passed above as a whole.
            if (pd.lodMaterials != null)
            {
                for (int i = 0; i < pd.lodMaterials.Length; i++)
                {
                    SaveAsset("SaveMaterials", pd.lodMaterials[i]);
                }
            }
        }

        // Resolve VFPreload's single-argument register method by name and argument type.
        private static void SaveAsset(string methodName, object arg)
        {
            if (arg == null) return;
            try
            {
                // Overloads share a name, so the first static method with one parameter that
                // accepts the argument's type is invoked. If none match, nothing is registered.
                foreach (MethodInfo method in typeof(VFPreload).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (method.Name != methodName) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 1) continue;
                    Type t = parameters[0].ParameterType;
                    if (t.IsInstanceOfType(arg))
                    {
                        method.Invoke(null, new[] { arg });
                        return;
                    }
                }
            }
            catch (Exception) { }
        }
    }
}

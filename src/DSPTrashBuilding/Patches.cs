/*
 * Turns chosen storage buildings into trash cans that accept matching items and keep none of them,
 * and adapts the storage window to set their filter mode. IsTrashStorage decides, with a
 * per-instance cache, whether a storage belongs to an entity whose proto id equals Plugin.ItemId.
 * The AddItem-family and AddCargo prefixes then report accepted items as taken without writing
 * them into any grid. The window patches grow the storage to TrashSlotCount, enable slot filters,
 * and turn the bans slider and button into a two-state whitelist/blacklist switch. UI state is
 * held in static fields, so it follows whichever storage window was touched last.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DSPTrashBuilding
{
    internal static class Patches
    {
        /// <summary>
        /// Storages smaller than this are grown to this size when their window opens, so every
        /// filter slot the window's grid shows exists in storage.grids.
        /// </summary>
        private const int TrashSlotCount = 20;

        /// <summary>
        /// Remembers the entity id a cached answer was computed for, so a storage instance reused
        /// for another entity is re-evaluated.
        /// </summary>
        private sealed class CacheEntry
        {
            internal int EntityId;
            internal bool IsTrash;
        }

        /// <summary>
        /// Keyed by the StorageComponent instance itself, and safe to read and write from several
        /// threads without an outside lock.
        /// </summary>
        private static readonly ConcurrentDictionary<StorageComponent, CacheEntry> cache =
            new ConcurrentDictionary<StorageComponent, CacheEntry>();
        /// <summary>
        /// Private fields are read through reflection; each FieldInfo is null when the field is not
        /// found, and every use checks for that.
        /// </summary>
        private static readonly FieldInfo eventLockField =
            AccessTools.Field(typeof(UIStorageWindow), "eventLock");
        private static readonly FieldInfo gridStorageField =
            AccessTools.Field(typeof(UIStorageGrid), "storage");
        private static readonly FieldInfo gridBgMaterialField =
            AccessTools.Field(typeof(UIStorageGrid), "bgImageMat");
        /// <summary>
        /// One shared delegate instance, so RemoveListener can match and drop the listener that an
        /// earlier AddListener registered.
        /// </summary>
        private static readonly UnityAction toggleModeAction = ToggleTrashMode;
        /// <summary>
        /// Grid defaults are captured once, from the first grid refreshed, whether trash or not,
        /// and are restored for every non-trash storage after that.
        /// </summary>
        private static bool windowDefaultsSaved;
        private static bool savedEditableFilter;
        private static bool savedAllowFilterIcon;
        private static bool bansButtonBound;
        /// <summary>
        /// The window whose bans button calls ToggleTrashMode; the listener takes no arguments, so
        /// it reads the window from here.
        /// </summary>
        private static UIStorageWindow boundWindow;
        private static Transform modeRow;
        private static Text[] modeRowLabels;
        private static string[] modeRowLabelOriginals;
        /// <summary>
        /// True while the mode-row labels show trash text, so a later non-trash window knows it
        /// must put the saved originals back.
        /// </summary>
        private static bool modeRowPatched;

        /// <summary>
        /// Returns false when the storage is not trash or the input is empty, so the caller lets
        /// the original method run; otherwise accepted is either the whole count or 0, never a
        /// partial amount.
        /// </summary>
        private static bool TryHandleTrashInput(
            StorageComponent storage,
            int itemId,
            int count,
            out int accepted)
        {
            accepted = 0;
            if (storage == null || itemId <= 0 || count <= 0 || !IsTrashStorage(storage))
            {
                return false;
            }
            accepted = IsItemAllowed(storage, itemId) ? count : 0;
            return true;
        }

        /// <summary>
        /// A nonzero bans value means whitelist: the item passes only if some slot filter equals
        /// it. A zero value means blacklist: the item passes unless some slot filters it. For
        /// example, with filters {5, 0, …}, item 5 is allowed when bans is 1 and rejected when bans
        /// is 0.
        /// </summary>
        internal static bool IsItemAllowed(StorageComponent storage, int itemId)
        {
            bool whitelist = storage.bans != 0;
            StorageComponent.GRID[] grids = storage.grids;
            int gridCount = storage.size;
            bool filtered = false;
            if (grids != null)
            {
                // Bounded by both size and array length, so a size larger than the grids array
                // cannot index past it.
                int scanCount = Math.Min(gridCount, grids.Length);
                for (int i = 0; i < scanCount; i++)
                {
                    if (grids[i].filter == itemId)
                    {
                        filtered = true;
                        break;
                    }
                }
            }
            return whitelist ? filtered : !filtered;
        }

        /// <summary>
        /// Resolves the window's storageId in its own factory, or in the local planet's factory
        /// when the window has none, and returns null unless the pool slot holds a storage whose id
        /// equals that index.
        /// </summary>
        internal static StorageComponent GetWindowStorage(UIStorageWindow window)
        {
            if (window == null)
            {
                return null;
            }
            int windowStorageId = window.storageId;
            if (windowStorageId <= 0)
            {
                return null;
            }
            PlanetFactory factory = window.factory;
            if (factory == null)
            {
                PlanetData planet = GameMain.localPlanet;
                if (planet != null)
                {
                    factory = planet.factory;
                }
            }
            if (factory == null || factory.factoryStorage == null)
            {
                return null;
            }
            StorageComponent[] storagePool = factory.factoryStorage.storagePool;
            if (windowStorageId >= storagePool.Length)
            {
                return null;
            }
            StorageComponent storage = storagePool[windowStorageId];
            return storage != null && storage.id == windowStorageId ? storage : null;
        }

        /// <summary>
        /// Runs on window open and on storage change. For trash it upgrades the storage, enables
        /// filter editing and takes over the mode row; for anything else it restores the saved grid
        /// flags and labels.
        /// </summary>
        private static void RefreshTrashWindow(UIStorageWindow window)
        {
            if (window == null)
            {
                return;
            }

            StorageComponent storage = GetWindowStorage(window);
            bool trash = storage != null && IsTrashStorage(storage);
            if (trash && storage.size < TrashSlotCount)
            {
                int oldSize = storage.size;
                // SetSize runs before the type and grid changes, so the filters the grid lets the
                // player edit all have backing slots.
                storage.SetSize(TrashSlotCount);
                storage.changed = true;
                Log("Upgraded trash storage " + storage.id
                    + " from " + oldSize + " to " + TrashSlotCount
                    + " slots for the vanilla UI grid.");
            }
            if (trash && storage.type != EStorageType.Trash)
            {
                storage.type = EStorageType.Trash;
                storage.changed = true;
            }
            UIStorageGrid grid = window.storageUI;
            if (grid != null)
            {
                // Saved before any trash overrides are applied, so the stored values are the
                // grid's own and not ones this code set.
                if (!windowDefaultsSaved)
                {
                    savedEditableFilter = grid.editableFilter;
                    savedAllowFilterIcon = grid.allowFilterIcon;
                    windowDefaultsSaved = true;
                }
                if (trash)
                {
                    grid.editableFilter = true;
                    grid.allowFilterIcon = true;
                }
                else
                {
                    grid.editableFilter = savedEditableFilter;
                    grid.allowFilterIcon = savedAllowFilterIcon;
                }
            }
            if (trash)
            {
                EnsureBansButtonBinding(window);
                ApplyTrashModeRow(window, storage);
            }
            else if (modeRowPatched)
            {
                RestoreModeRow();
                modeRowPatched = false;
            }
        }

        /// <summary>
        /// Skips the work only when the same window is already bound. Removing the listener before
        /// adding it keeps a single listener even if the button was bound before.
        /// </summary>
        private static void EnsureBansButtonBinding(UIStorageWindow window)
        {
            if (bansButtonBound && boundWindow != null && ReferenceEquals(boundWindow, window))
            {
                return;
            }
            try
            {
                if (window.bansButton != null && window.bansButton.button != null)
                {
                    window.bansButton.button.onClick.RemoveListener(toggleModeAction);
                    window.bansButton.button.onClick.AddListener(toggleModeAction);
                }
            }
            catch (Exception exception)
            {
                Log("Could not bind the trash mode button: " + exception.Message);
            }
            // Set even when binding threw, so a failing window is not retried until a different
            // window is bound.
            bansButtonBound = true;
            boundWindow = window;
        }

        /// <summary>
        /// Flips bans between 0 and 1 and then redraws the row; it does nothing when the bound
        /// window no longer shows a trash storage.
        /// </summary>
        private static void ToggleTrashMode()
        {
            UIStorageWindow window = boundWindow;
            StorageComponent storage = GetWindowStorage(window);
            if (storage == null || !IsTrashStorage(storage))
            {
                return;
            }
            storage.SetBans(storage.bans == 0 ? 1 : 0);
            storage.changed = true;
            ApplyTrashModeRow(window, storage);
        }

        /// <summary>
        /// Shows the trash mode on the existing bans controls: the slider becomes a 0..1
        /// whole-number switch, the value text names the mode, and the row labels are replaced.
        /// </summary>
        private static void ApplyTrashModeRow(UIStorageWindow window, StorageComponent storage)
        {
            if (window == null || storage == null)
            {
                return;
            }

            CacheModeRow(window);
            modeRowPatched = true;

            Slider slider = window.bansSlider;
            if (slider != null)
            {
                // eventLock is set while the slider is changed, so BansSliderPatch sees the lock
                // and lets the value change through without applying a mode itself. The earlier
                // lock state comes back in finally, even if a setter throws.
                bool wasLocked = eventLockField != null
                    && (bool)eventLockField.GetValue(window);
                try
                {
                    if (eventLockField != null)
                    {
                        eventLockField.SetValue(window, true);
                    }
                    float target = storage.bans != 0 ? 1f : 0f;
                    slider.minValue = 0f;
                    slider.maxValue = 1f;
                    slider.wholeNumbers = true;
                    // Assigns only on a real difference, which avoids a value-change event when
                    // the slider already shows the mode.
                    if (!Mathf.Approximately(slider.value, target))
                    {
                        slider.value = target;
                    }
                }
                finally
                {
                    if (eventLockField != null)
                    {
                        eventLockField.SetValue(window, wasLocked);
                    }
                }
            }
            if (window.bansValueText != null)
            {
                // The label follows the IsItemAllowed rule: a nonzero bans value selects the
                // whitelist text.
                window.bansValueText.text = storage.bans != 0 ? "白名单" : "黑名单";
            }
            SetModeRowLabels("黑白名单");
        }

        /// <summary>
        /// Runs once for the process: after modeRow is found, later calls return at once, so the
        /// labels cached from the first window are reused for all later ones.
        /// </summary>
        private static void CacheModeRow(UIStorageWindow window)
        {
            if (modeRow != null)
            {
                return;
            }
            Transform slider = window.bansSlider != null
                ? window.bansSlider.transform
                : null;
            Transform button = window.bansButton != null
                ? window.bansButton.transform
                : null;
            Transform value = window.bansValueText != null
                ? window.bansValueText.transform
                : null;
            Transform stop = window.windowTrans != null
                ? window.windowTrans
                : window.transform;
            // Walks up from the slider and stops at the window root; the first ancestor that holds
            // both the button and the value text is taken as the row.
            for (Transform candidate = slider;
                 candidate != null && candidate != stop;
                 candidate = candidate.parent)
            {
                if (IsInside(button, candidate) && IsInside(value, candidate))
                {
                    modeRow = candidate;
                    break;
                }
            }
            if (modeRow == null)
            {
                return;
            }
            var seen = new HashSet<Text>();
            var labels = new List<Text>();
            // Collects every Text in the row, inactive ones included, except the value text; the
            // HashSet keeps duplicates out.
            foreach (Text label in modeRow.GetComponentsInChildren<Text>(true))
            {
                if (label != null && label != window.bansValueText && seen.Add(label))
                {
                    labels.Add(label);
                }
            }
            // Also takes capacity-limit labels anywhere in the window, so they are renamed and
            // restored together with the row.
            if (window.windowTrans != null)
            {
                foreach (Text label in window.windowTrans.GetComponentsInChildren<Text>(true))
                {
                    if (label != null
                        && label != window.bansValueText
                        && !seen.Contains(label)
                        && IsCapacityLimitLabel(label.text))
                    {
                        seen.Add(label);
                        labels.Add(label);
                    }
                }
            }
            // The original texts are stored in the same order as the labels, so RestoreModeRow can
            // pair them by index.
            modeRowLabels = labels.ToArray();
            modeRowLabelOriginals = new string[modeRowLabels.Length];
            for (int i = 0; i < modeRowLabels.Length; i++)
            {
                modeRowLabelOriginals[i] = modeRowLabels[i].text;
            }
        }

        private static bool IsInside(Transform child, Transform parent)
        {
            return child != null && parent != null && child.IsChildOf(parent);
        }

        private static void SetModeRowLabels(string text)
        {
            if (modeRowLabels == null)
            {
                return;
            }
            for (int i = 0; i < modeRowLabels.Length; i++)
            {
                if (modeRowLabels[i] != null)
                {
                    modeRowLabels[i].text = text;
                }
            }
        }

        /// <summary>
        /// Matches labels in either language: the Chinese phrases by exact ordinal search, the
        /// English ones ignoring case.
        /// </summary>
        private static bool IsCapacityLimitLabel(string value)
        {
            return !string.IsNullOrEmpty(value)
                && (value.IndexOf("容量限制", StringComparison.Ordinal) >= 0
                    || value.IndexOf("自动化输入限制", StringComparison.Ordinal) >= 0
                    || value.IndexOf("Capacity Limit", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("Automation Capacity", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The index is checked against both arrays, and labels destroyed since caching are
        /// skipped.
        /// </summary>
        private static void RestoreModeRow()
        {
            if (modeRowLabels == null || modeRowLabelOriginals == null)
            {
                return;
            }
            for (int i = 0; i < modeRowLabels.Length; i++)
            {
                if (modeRowLabels[i] != null && i < modeRowLabelOriginals.Length)
                {
                    modeRowLabels[i].text = modeRowLabelOriginals[i];
                }
            }
        }

        /// <summary>
        /// Player inventories, storages without an entity, and a missing Plugin.ItemId all give
        /// false without touching the cache.
        /// </summary>
        internal static bool IsTrashStorage(StorageComponent storage)
        {
            if (storage == null || Plugin.ItemId <= 0 || storage.isPlayerInventory)
            {
                return false;
            }
            int entityId = storage.entityId;
            if (entityId <= 0)
            {
                return false;
            }

            CacheEntry cached;
            // A cache hit is used only while the storage still has the entity id it was cached
            // with.
            if (cache.TryGetValue(storage, out cached) && cached.EntityId == entityId)
            {
                return cached.IsTrash;
            }

            bool result = false;
            try
            {
                GameData gameData = GameMain.data;
                if (gameData != null && gameData.factories != null)
                {
                    int factoryCount = gameData.factoryCount;
                    // factoryCount is clamped to the array length, so a count larger than the
                    // array cannot cause an out-of-range read.
                    if (factoryCount > gameData.factories.Length)
                    {
                        factoryCount = gameData.factories.Length;
                    }
                    for (int index = 0; index < factoryCount; index++)
                    {
                        PlanetFactory factory = gameData.factories[index];
                        if (factory == null || factory.factoryStorage == null)
                        {
                            continue;
                        }
                        StorageComponent[] storagePool = factory.factoryStorage.storagePool;
                        int storageId = storage.id;
                        // A factory is used only if its pool holds this exact instance at the
                        // storage's id, because ids repeat across factories.
                        if (storageId <= 0 || storageId >= storagePool.Length
                            || !ReferenceEquals(storagePool[storageId], storage))
                        {
                            continue;
                        }
                        EntityData[] entityPool = factory.entityPool;
                        // The storage's factory has been found, so an out-of-range entity ends the
                        // search with false rather than going on to other factories.
                        if (entityId >= entityPool.Length)
                        {
                            break;
                        }
                        result = entityPool[entityId].protoId == Plugin.ItemId;
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                Log("IsTrashStorage failed: " + exception.Message);
            }
            // The result is cached even when the lookup threw, so a failure is stored as false
            // until the entity id changes.
            cache[storage] = new CacheEntry { EntityId = entityId, IsTrash = result };
            return result;
        }

        /// <summary>
        /// A direct, uncached check for callers that already know the factory: it validates the
        /// pool slot and the entity id, then compares the entity's proto id.
        /// </summary>
        internal static bool IsTrashStorage(PlanetFactory factory, int storageId)
        {
            if (factory == null || factory.factoryStorage == null || storageId <= 0)
            {
                return false;
            }
            StorageComponent[] storagePool = factory.factoryStorage.storagePool;
            if (storageId >= storagePool.Length)
            {
                return false;
            }
            StorageComponent storage = storagePool[storageId];
            if (storage == null || storage.id != storageId)
            {
                return false;
            }
            int entityId = storage.entityId;
            return entityId > 0 && entityId < factory.entityPool.Length
                && factory.entityPool[entityId].protoId == Plugin.ItemId;
        }

        /// <summary>
        /// Empties every slot below size and marks the storage changed only when some slot actually
        /// held something.
        /// </summary>
        private static void ClearStorage(StorageComponent storage)
        {
            for (int i = 0; i < storage.size; i++)
            {
                if (storage.grids[i].itemId != 0 || storage.grids[i].count != 0)
                {
                    storage.grids[i].itemId = 0;
                    storage.grids[i].count = 0;
                    storage.changed = true;
                }
            }
        }

        /// <summary>
        /// Writes at warning level and does nothing when the plugin logger is not set.
        /// </summary>
        private static void Log(string message)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning(message);
            }
        }

        /// <summary>
        /// Patches the Resources.Load(string, Type) overload; TrashCanPrefab decides, through the
        /// returned bool, whether Unity's own load still runs.
        /// </summary>
        [HarmonyPatch(typeof(Resources), "Load", new Type[] { typeof(string), typeof(Type) })]
        internal static class ResourcesLoadPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ref string path, ref UnityEngine.Object __result)
            {
                return TrashCanPrefab.HandleResourcesLoad(path, ref __result);
            }
        }

        [HarmonyPatch]
        internal static class AddItemPatch
        {
            /// <summary>
            /// Chosen by its full signature because AddItem has overloads; this one has the by-ref
            /// remaining-inc parameter and the useBan flag.
            /// </summary>
            [HarmonyTargetMethod]
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(StorageComponent),
                    "AddItem",
                    new Type[] { typeof(int), typeof(int), typeof(int), typeof(int).MakeByRefType(), typeof(bool) });
            }

            [HarmonyPrefix]
            private static bool Prefix(
                StorageComponent __instance,
                int itemId,
                int count,
                int inc,
                out int remainInc,
                bool useBan,
                ref int __result)
            {
                int accepted;
                if (!TryHandleTrashInput(__instance, itemId, count, out accepted))
                {
                    remainInc = 0;
                    return true;
                }
                // A rejected item hands its whole inc back as remaining, while an accepted one
                // consumes it. __result reports either the full count or 0, and returning false
                // skips the original, so nothing is added to the grids.
                remainInc = accepted == 0 ? inc : 0;
                __result = accepted;
                return false;
            }
        }

        /// <summary>
        /// Same logic as AddItemPatch, applied to the filtered entry point.
        /// </summary>
        [HarmonyPatch(typeof(StorageComponent), "AddItemFiltered")]
        internal static class AddItemFilteredPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                StorageComponent __instance,
                int itemId,
                int count,
                int inc,
                out int remainInc,
                bool useBan,
                ref int __result)
            {
                int accepted;
                if (!TryHandleTrashInput(__instance, itemId, count, out accepted))
                {
                    remainInc = 0;
                    return true;
                }
                remainInc = accepted == 0 ? inc : 0;
                __result = accepted;
                return false;
            }
        }

        /// <summary>
        /// Same logic again for the ban-only variant, which has no useBan parameter.
        /// </summary>
        [HarmonyPatch(typeof(StorageComponent), "AddItemFilteredBanOnly")]
        internal static class AddItemFilteredBanOnlyPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                StorageComponent __instance,
                int itemId,
                int count,
                int inc,
                out int remainInc,
                ref int __result)
            {
                int accepted;
                if (!TryHandleTrashInput(__instance, itemId, count, out accepted))
                {
                    remainInc = 0;
                    return true;
                }
                remainInc = accepted == 0 ? inc : 0;
                __result = accepted;
                return false;
            }
        }

        /// <summary>
        /// For cargo the stack is accepted whole: the cargo is emptied and true is returned, or it
        /// is left untouched and false is returned.
        /// </summary>
        [HarmonyPatch(typeof(StorageComponent), "AddCargo")]
        internal static class AddCargoPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(StorageComponent __instance, ref Cargo cargo, bool useBan, ref bool __result)
            {
                int accepted;
                if (!TryHandleTrashInput(__instance, cargo.item, cargo.stack, out accepted))
                {
                    return true;
                }
                if (accepted > 0)
                {
                    cargo.SetEmpty();
                }
                __result = accepted > 0;
                return false;
            }
        }

        /// <summary>
        /// Opening a storage window applies or removes the trash adjustments.
        /// </summary>
        [HarmonyPatch(typeof(UIStorageWindow), "_OnOpen")]
        internal static class StorageWindowOpenPatch
        {
            [HarmonyPostfix]
            private static void Postfix(UIStorageWindow __instance)
            {
                RefreshTrashWindow(__instance);
            }
        }

        /// <summary>
        /// Switching a window to another storage re-runs the same refresh, so the flags and labels
        /// follow the new target.
        /// </summary>
        [HarmonyPatch(typeof(UIStorageWindow), "OnStorageIdChange")]
        internal static class StorageWindowChangePatch
        {
            [HarmonyPostfix]
            private static void Postfix(UIStorageWindow __instance)
            {
                RefreshTrashWindow(__instance);
            }
        }

        /// <summary>
        /// Runs every frame: it reasserts the trash slider and labels while a trash storage is
        /// shown, and restores the labels once when a non-trash storage takes its place.
        /// </summary>
        [HarmonyPatch(typeof(UIStorageWindow), "_OnUpdate")]
        internal static class StorageWindowUpdatePatch
        {
            [HarmonyPostfix]
            private static void Postfix(UIStorageWindow __instance)
            {
                StorageComponent storage = GetWindowStorage(__instance);
                if (storage != null && IsTrashStorage(storage))
                {
                    ApplyTrashModeRow(__instance, storage);
                }
                else if (modeRowPatched)
                {
                    RestoreModeRow();
                    modeRowPatched = false;
                }
            }
        }

        /// <summary>
        /// When eventLock is set, the original handles the change and nothing here runs. Otherwise,
        /// for trash, the slider picks the mode and the original is skipped.
        /// </summary>
        [HarmonyPatch(typeof(UIStorageWindow), "OnBansSliderValueChange")]
        internal static class BansSliderPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(UIStorageWindow __instance, float value)
            {
                if (eventLockField != null && (bool)eventLockField.GetValue(__instance))
                {
                    return true;
                }
                StorageComponent storage = GetWindowStorage(__instance);
                if (storage == null || !IsTrashStorage(storage))
                {
                    return true;
                }
                // Rounds at the midpoint, so a value of 0.7 gives mode 1, whitelist, and 0.3 gives
                // mode 0, blacklist.
                int mode = value >= 0.5f ? 1 : 0;
                if (storage.bans != mode)
                {
                    storage.SetBans(mode);
                    storage.changed = true;
                }
                ApplyTrashModeRow(__instance, storage);
                return false;
            }
        }

        /// <summary>
        /// For trash, bans holds the mode flag rather than a slot count, so this sets the shader's
        /// _Bans to 0 to mark no slots and skips the original display code.
        /// </summary>
        [HarmonyPatch(typeof(UIStorageGrid), "SetStorageBansDisplay")]
        internal static class StorageGridBansDisplayPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(UIStorageGrid __instance)
            {
                StorageComponent storage = gridStorageField != null
                    ? gridStorageField.GetValue(__instance) as StorageComponent
                    : null;
                if (storage == null || !IsTrashStorage(storage))
                {
                    return true;
                }

                if (gridBgMaterialField != null)
                {
                    Material material =
                        gridBgMaterialField.GetValue(__instance) as Material;
                    if (material != null)
                    {
                        material.SetFloat("_Bans", 0f);
                    }
                }
                return false;
            }
        }
    }
}

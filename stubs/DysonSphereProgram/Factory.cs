// Stand-in for Dyson Sphere Program: storages, factories, the game's world and its history.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public enum EStorageType
{
    Default = 0,
    Trash = 4
}

public struct Cargo
{
    public int item;
    public int stack;

    public void SetEmpty()
    {
        item = 0;
        stack = 0;
    }
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
    }

    public static int[] itemStackCount = new int[12000];
    public static bool[] itemIsFuel = new bool[12000];
    public static bool[] itemIsAmmo = new bool[12000];
    public static bool[] itemIsBomb = new bool[12000];
    public static bool[] itemIsFighter = new bool[12000];

    public int id;
    public int entityId;
    public int size;
    public int bans;
    public GRID[] grids = new GRID[0];
    public bool changed;
    public EStorageType type;
    public bool isPlayerInventory;

    public StorageComponent(int _size)
    {
        SetSize(_size);
    }

    public void SetSize(int _size)
    {
        Array.Resize(ref grids, _size);
        size = _size;
    }

    public void SetBans(int _bans)
    {
        bans = Math.Max(0, Math.Min(size, _bans));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        return Add(itemId, count, inc, out remainInc, useBan, false, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItemFiltered(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        return Add(itemId, count, inc, out remainInc, useBan, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItemFilteredBanOnly(int itemId, int count, int inc, out int remainInc)
    {
        return Add(itemId, count, inc, out remainInc, true, true, true);
    }

    // A cargo goes in whole or not at all.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddCargo(ref Cargo cargo, bool useBan = false)
    {
        int remainInc;
        if (Add(cargo.item, cargo.stack, 0, out remainInc, useBan, false, false) < cargo.stack)
        {
            return false;
        }
        Add(cargo.item, cargo.stack, 0, out remainInc, useBan, false, true);
        cargo.SetEmpty();
        return true;
    }

    // Stacks into the slots in order; the last `bans` slots stay free with useBan, and a filtered
    // slot takes only its item when `filtered`. Returns the count taken.
    private int Add(int itemId, int count, int inc, out int remainInc, bool useBan, bool filtered, bool apply)
    {
        int taken = 0;
        int end = useBan ? size - bans : size;
        for (int i = 0; i < end && taken < count; i++)
        {
            if ((filtered && grids[i].filter != 0 && grids[i].filter != itemId) || (grids[i].itemId != 0 && grids[i].itemId != itemId))
            {
                continue;
            }
            int put = Math.Min(count - taken, itemStackCount[itemId] - grids[i].count);
            if (put > 0 && apply)
            {
                grids[i].itemId = itemId;
                grids[i].count += put;
                changed = true;
            }
            taken += Math.Max(0, put);
        }
        remainInc = count > 0 ? inc - inc * taken / count : inc;
        return taken;
    }
}

public class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[1];
}

public struct EntityData
{
    public int protoId;
    public int storageId;
}

public class PlanetFactory
{
    public static PrefabDesc[] PrefabDescByModelIndex;

    public FactoryStorage factoryStorage = new FactoryStorage();
    public EntityData[] entityPool = new EntityData[1];

    public static void InitPrefabDescArray()
    {
        ModelProto[] models = LDB.models.modelArray;
        PrefabDescByModelIndex = new PrefabDesc[models.Length];
        for (int i = 0; i < models.Length; i++)
        {
            PrefabDescByModelIndex[i] = models[i] != null ? models[i].prefabDesc : null;
        }
    }
}

public class PlanetData
{
    public PlanetFactory factory;
}

public class GameData
{
    public PlanetFactory[] factories;
    public int factoryCount;
}

public class GameHistoryData
{
    public HashSet<int> techUnlocked = new HashSet<int>();
    public HashSet<int> recipeUnlocked = new HashSet<int>();

    public bool TechUnlocked(int techId)
    {
        return techUnlocked.Contains(techId);
    }

    public void UnlockRecipe(int recipeId)
    {
        recipeUnlocked.Add(recipeId);
    }

    // Host call: research a tech; it unlocks its own recipes only.
    public void UnlockTech(int techId)
    {
        techUnlocked.Add(techId);
        foreach (int recipeId in LDB.techs.Select(techId).UnlockRecipes)
        {
            UnlockRecipe(recipeId);
        }
    }
}

public static class GameMain
{
    public static GameData data;
    public static PlanetData localPlanet;
    public static GameHistoryData history;
}

public static class UIBuildMenu
{
    // The build bar: [category, slot].
    public static ItemProto[,] protos = new ItemProto[16, 16];
}

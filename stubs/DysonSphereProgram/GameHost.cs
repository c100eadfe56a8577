// Stand-in for Dyson Sphere Program: host calls for the game's own start-up and the player's moves,
// with a small vanilla data set.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using xiaoye97;

public static class GameHost
{
    private static readonly List<ModelProto> models = new List<ModelProto>();
    private static readonly List<ItemProto> items = new List<ItemProto>();

    // Loads the vanilla data, preloads it, builds the prefab table, then runs LDBTool's step.
    public static void LoadGame()
    {
        Item(1101, "铁块", 100, 0, null);
        Item(2101, "储物仓Mk.I", 50, 401, Building(1, "storage-1", new Vector3(2.6f, 2.2f, 2.6f), 4, 8, true)).GetComponent<StorageDesc>().rowCount = 3;
        Item(2102, "储物仓Mk.II", 50, 402, Building(2, "storage-2", new Vector3(2.6f, 4f, 2.6f), 4, 8, true)).GetComponent<StorageDesc>().rowCount = 6;
        Item(2106, "储液罐", 50, 403, Building(3, "tank", new Vector3(4.5f, 3f, 4.5f), 4, 0, false)).AddComponent<TankDesc>();
        GameObject accumulator = Item(2206, "蓄电器", 50, 601, Building(4, "accumulator", new Vector3(2f, 3.2f, 2f), 0, 0, false));
        accumulator.AddComponent<AccumulatorDesc>();
        MeshDataAsset lod = ScriptableObject.CreateInstance<MeshDataAsset>();
        lod.name = "accumulator-lod0";
        lod.bytes = MeshDataAsset.Encode(accumulator.GetComponent<MeshFilter>().sharedMesh);
        lod.materials = accumulator.GetComponent<MeshRenderer>().sharedMaterials;
        lod.blueprintMaterials = lod.materials;
        lod.blueprintSubmeshIgnores = new bool[lod.materials.Length];
        accumulator.AddComponent<LODModelDesc>().lodMeshDatas = new[] { lod };
        Item(2040, "自动集装机", 50, 302, Building(5, "piler", new Vector3(1.4f, 1.4f, 2.4f), 2, 0, false)).AddComponent<PilerDesc>();
        Item(2020, "四向分流器", 50, 301, Building(6, "splitter", new Vector3(1.4f, 1.4f, 1.4f), 4, 0, false)).AddComponent<SplitterDesc>();

        LDB.models = new ModelProtoSet { dataArray = models.ToArray(), modelArray = new ModelProto[728] };
        foreach (ModelProto model in models)
        {
            LDB.models.modelArray[model.ID] = model;
        }
        LDB.items = new ProtoSet<ItemProto> { dataArray = items.ToArray() };
        LDB.recipes = new ProtoSet<RecipeProto>
        {
            dataArray = new[] { Recipe(1, 1101, 1101), Recipe(2, 2101, 2814), Recipe(3, 2102, 2813) }
        };
        LDB.techs = new ProtoSet<TechProto>
        {
            dataArray = new[]
            {
                new TechProto { ID = 1001, Name = "电磁学", name = "Electromagnetism", UnlockRecipes = new[] { 1 } },
                new TechProto { ID = 1401, Name = "自动化冶金", name = "Automatic Metallurgy", UnlockRecipes = new[] { 2, 3 } }
            }
        };

        foreach (ModelProto model in LDB.models.dataArray)
        {
            model.Preload();
        }
        for (int i = 0; i < LDB.items.dataArray.Length; i++)
        {
            LDB.items.dataArray[i].Preload(i);
            StorageComponent.itemStackCount[LDB.items.dataArray[i].ID] = LDB.items.dataArray[i].StackSize;
            int buildIndex = LDB.items.dataArray[i].BuildIndex;
            if (buildIndex > 0)
            {
                UIBuildMenu.protos[buildIndex / 100, buildIndex % 100] = LDB.items.dataArray[i];
            }
        }
        for (int i = 0; i < LDB.recipes.dataArray.Length; i++)
        {
            LDB.recipes.dataArray[i].Preload(i);
        }
        PlanetFactory.InitPrefabDescArray();
        LDBTool.OnDataLoaded();
    }

    // A new game: one factory on the local planet and a fresh history.
    public static void NewGame()
    {
        PlanetFactory factory = new PlanetFactory();
        GameMain.data = new GameData { factories = new[] { factory }, factoryCount = 1 };
        GameMain.localPlanet = new PlanetData { factory = factory };
        GameMain.history = new GameHistoryData();
    }

    // Places a building of the item on the local planet; returns its storage, if it has one.
    public static StorageComponent PlaceBuilding(int itemId)
    {
        PlanetFactory factory = GameMain.localPlanet.factory;
        int entityId = factory.entityPool.Length;
        Array.Resize(ref factory.entityPool, entityId + 1);
        factory.entityPool[entityId] = new EntityData { protoId = itemId };
        PrefabDesc desc = LDB.items.Select(itemId).prefabDesc;
        if (desc == null || !desc.isStorage)
        {
            return null;
        }
        StorageComponent storage = new StorageComponent(desc.storageCol * desc.storageRow);
        storage.id = factory.factoryStorage.storagePool.Length;
        storage.entityId = entityId;
        Array.Resize(ref factory.factoryStorage.storagePool, storage.id + 1);
        factory.factoryStorage.storagePool[storage.id] = storage;
        factory.entityPool[entityId].storageId = storage.id;
        return storage;
    }

    // The storage window as the game's UI lays it out: the capacity row and the grid.
    public static UIStorageWindow CreateStorageWindow()
    {
        UIStorageWindow window = new GameObject("Storage Window").AddComponent<UIStorageWindow>();
        window.windowTrans = Child(window.transform, "panel").transform;
        Transform row = Child(window.windowTrans, "bans-row").transform;
        Child(row, "label").AddComponent<Text>().text = "容量限制";
        window.bansSlider = Child(row, "slider").AddComponent<Slider>();
        window.bansButton = Child(row, "button").AddComponent<UIButton>();
        window.bansButton.button = window.bansButton.gameObject.AddComponent<Button>();
        window.bansValueText = Child(row, "value").AddComponent<Text>();
        window.storageUI = Child(window.windowTrans, "grid").AddComponent<UIStorageGrid>();
        return window;
    }

    // The player clicks a storage building.
    public static void OpenStorageWindow(UIStorageWindow window, StorageComponent storage)
    {
        window.factory = GameMain.localPlanet.factory;
        window.storageId = storage.id;
        window._OnOpen();
    }

    private static GameObject Child(Transform parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    private static GameObject Item(int id, string name, int stackSize, int buildIndex, GameObject prefab)
    {
        string iconPath = "Icons/" + id;
        Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        texture.SetPixels32(new Color32[16]);
        Resources.Register(iconPath, Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f));
        ItemProto item = new ItemProto { ID = id, Name = name, StackSize = stackSize, IconPath = iconPath, GridIndex = prefab == null ? id : 0, BuildIndex = buildIndex };
        if (prefab != null)
        {
            item.ModelIndex = models[models.Count - 1].ID;
            item.IsEntity = true;
            item.CanBuild = true;
        }
        items.Add(item);
        return prefab;
    }

    // A recipe shows its result's icon.
    private static RecipeProto Recipe(int id, int result, int gridIndex)
    {
        return new RecipeProto { ID = id, Results = new[] { result }, ResultCounts = new[] { 1 }, GridIndex = gridIndex, IconPath = "Icons/" + result };
    }

    // A box-shaped building with its materials, belt ports, sorter slots and select box.
    private static GameObject Building(int modelId, string name, Vector3 size, int ports, int sorters, bool storage)
    {
        GameObject prefab = new GameObject(name);
        Mesh mesh = Mesh.Box(new Vector3(-size.x / 2f, 0f, -size.z / 2f), new Vector3(size.x / 2f, size.y, size.z / 2f));
        mesh.name = name;
        prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
        Material opaque = new Material(Shader.Find("VF Shaders/Forward/PBR Standard"));
        opaque.name = name + "-body";
        opaque.color = new Color(0.6f, 0.6f, 0.65f);
        opaque.SetTexture("_MainTex", new Texture2D(4, 4, TextureFormat.RGBA32, false));
        opaque.SetColor("_EmissionColor", Color.black);
        Material glass = new Material(Shader.Find("VF Shaders/Forward/PBR Standard Glass"));
        glass.name = name + "-glass";
        glass.color = new Color(0.5f, 0.7f, 0.9f, 0.4f);
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { opaque, glass };
        SlotConfig slot = prefab.AddComponent<SlotConfig>();
        slot.selectCenter = new Vector3(0f, size.y / 2f, 0f);
        slot.selectSize = size;
        slot.selectAlpha = 0.5f;
        slot.slotPoses = Poses(prefab, "port", ports, size, 0.2f);
        slot.insertPoses = Poses(prefab, "sorter", sorters, size, size.y * 0.5f);
        if (storage)
        {
            prefab.AddComponent<StorageDesc>().colCount = 10;
        }
        string path = "Entities/Prefabs/" + name;
        Resources.Register(path, prefab);
        models.Add(new ModelProto { ID = modelId, Name = name, PrefabPath = path, HpMax = 200 });
        return prefab;
    }

    // Poses spread around the building's sides, facing out.
    private static Transform[] Poses(GameObject prefab, string kind, int count, Vector3 size, float height)
    {
        Transform[] poses = new Transform[count];
        for (int i = 0; i < count; i++)
        {
            double angle = i * 2 * Math.PI / count;
            Vector3 outward = new Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle));
            poses[i] = Child(prefab.transform, kind + i).transform;
            poses[i].localPosition = new Vector3(outward.x * size.x / 2f, height, outward.z * size.z / 2f);
            poses[i].localRotation = Quaternion.LookRotation(outward, Vector3.up);
        }
        return poses;
    }
}

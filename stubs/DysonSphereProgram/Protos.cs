// Stand-in for Dyson Sphere Program: protos, their sets in LDB and their preload.
using UnityEngine;

public enum EItemType
{
    Production = 6
}

public enum ERecipeType
{
    Assemble = 4
}

public class Proto
{
    public int ID;
    public string Name;
    public string name;
}

public class ModelProto : Proto
{
    public string PrefabPath;
    public int RendererType;
    public int HpMax;
    public PrefabDesc prefabDesc;

    public void Preload()
    {
        GameObject prefab = Resources.Load<GameObject>(PrefabPath);
        prefabDesc = prefab != null ? new PrefabDesc(ID, prefab, Resources.Load<GameObject>(PrefabPath + "-cl")) : PrefabDesc.none;
    }
}

public class ItemProto : Proto
{
    public string Description;
    public EItemType Type;
    public int StackSize;
    public string IconPath;
    public string IconTag;
    public int GridIndex;
    public int[] DescFields;
    public bool IsEntity;
    public bool CanBuild;
    public int UnlockKey;
    public int ModelIndex;
    public int ModelCount;
    public int BuildMode;
    public int BuildIndex;
    public int HpMax;
    public int SubID;
    public long HeatValue;
    public int index;
    public PrefabDesc prefabDesc;
    public Sprite iconSprite;

    public void Preload(int _index)
    {
        index = _index;
        ModelProto model = ModelIndex > 0 ? LDB.models.modelArray[ModelIndex] : null;
        prefabDesc = model != null ? model.prefabDesc : null;
        iconSprite = Resources.Load<Sprite>(IconPath);
    }
}

public class RecipeProto : Proto
{
    public string Description;
    public ERecipeType Type;
    public bool Handcraft;
    public bool Explicit;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public int GridIndex;
    public string IconPath;
    public string IconTag;
    public TechProto preTech;
    public int index;
    public Sprite iconSprite;

    public void Preload(int _index)
    {
        index = _index;
        iconSprite = Resources.Load<Sprite>(IconPath);
    }
}

public class TechProto : Proto
{
    public int[] UnlockRecipes;
    public RecipeProto[] unlockRecipeArray;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray;

    public T Select(int id)
    {
        foreach (T proto in dataArray)
        {
            if (proto != null && proto.ID == id)
            {
                return proto;
            }
        }
        return null;
    }
}

public class ModelProtoSet : ProtoSet<ModelProto>
{
    // Indexed by model ID.
    public ModelProto[] modelArray;
}

public static class LDB
{
    public static ModelProtoSet models;
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<RecipeProto> recipes;
    public static ProtoSet<TechProto> techs;
}

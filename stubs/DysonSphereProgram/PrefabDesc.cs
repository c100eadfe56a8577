// Stand-in for Dyson Sphere Program: the prefab descriptor, the components it reads and VFPreload.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public struct ColliderData
{
    public Vector3 pos;
}

// What the game reads off a building prefab.
public class PrefabDesc
{
    public static readonly PrefabDesc none = new PrefabDesc();

    public int modelIndex;
    public GameObject prefab;
    public GameObject colliderPrefab;
    public Mesh mesh;
    public Mesh[] meshes;
    public Mesh meshCollider;
    public Material[] materials;
    public int lodCount;
    public Mesh[] lodMeshes;
    public Material[][] lodMaterials;
    public Material[][] lodBlueprintMaterials;
    public bool[][] lodSubmeshIgnores;
    public float[] lodDistances;
    public byte[][] lodVertas;
    public bool isStorage;
    public int storageCol;
    public int storageRow;
    public bool isTank;
    public bool isStation;
    public bool isDispenser;
    public bool isBattleBase;
    public bool isAssembler;
    public bool isLab;
    public bool isAccumulator;
    public bool isSpraycoster;
    public bool isPiler;
    public bool isSplitter;
    public Vector3[] portPoses;
    public Vector3[] slotPoses;
    public Vector3 selectSize;
    public ColliderData buildCollider;

    public PrefabDesc()
    {
    }

    public PrefabDesc(int _modelIndex, GameObject _prefab, GameObject _colliderPrefab)
    {
        modelIndex = _modelIndex;
        prefab = _prefab;
        colliderPrefab = _colliderPrefab;
        List<Mesh> found = new List<Mesh>();
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            found.Add(filter.sharedMesh);
        }
        meshes = found.ToArray();
        mesh = meshes.Length > 0 ? meshes[0] : null;
        MeshRenderer renderer = prefab.GetComponentInChildren<MeshRenderer>(true);
        materials = renderer != null ? renderer.sharedMaterials : null;

        LODModelDesc lod = prefab.GetComponentInChildren<LODModelDesc>(true);
        if (lod != null && lod.lodMeshDatas != null)
        {
            lodCount = lod.lodMeshDatas.Length;
            lodMeshes = new Mesh[lodCount];
            lodMaterials = new Material[lodCount][];
            lodBlueprintMaterials = new Material[lodCount][];
            lodSubmeshIgnores = new bool[lodCount][];
            for (int i = 0; i < lodCount; i++)
            {
                lodMeshes[i] = lod.lodMeshDatas[i].ToMesh();
                lodMaterials[i] = lod.lodMeshDatas[i].materials;
                lodBlueprintMaterials[i] = lod.lodMeshDatas[i].blueprintMaterials;
                lodSubmeshIgnores[i] = lod.lodMeshDatas[i].blueprintSubmeshIgnores;
            }
        }

        StorageDesc storage = prefab.GetComponentInChildren<StorageDesc>(true);
        isStorage = storage != null;
        if (isStorage)
        {
            storageCol = storage.colCount;
            storageRow = storage.rowCount;
        }

        SlotConfig slot = prefab.GetComponentInChildren<SlotConfig>(true);
        if (slot != null)
        {
            portPoses = Positions(slot.slotPoses);
            slotPoses = Positions(slot.insertPoses);
            selectSize = slot.selectSize;
            buildCollider.pos = slot.selectCenter;
        }

        isTank = Has<TankDesc>();
        isStation = Has<StationDesc>();
        isDispenser = Has<DispenserDesc>();
        isBattleBase = Has<BattleBaseDesc>();
        isAssembler = Has<AssemblerDesc>();
        isLab = Has<LabDesc>();
        isAccumulator = Has<AccumulatorDesc>();
        isSpraycoster = Has<SpraycosterDesc>();
        isPiler = Has<PilerDesc>();
        isSplitter = Has<SplitterDesc>();
    }

    private bool Has<T>() where T : MonoBehaviour
    {
        return prefab.GetComponentInChildren<T>(true) != null;
    }

    private Vector3[] Positions(Transform[] poses)
    {
        if (poses == null)
        {
            return new Vector3[0];
        }
        Vector3[] positions = new Vector3[poses.Length];
        for (int i = 0; i < poses.Length; i++)
        {
            positions[i] = prefab.transform.InverseTransformPoint(poses[i].position);
        }
        return positions;
    }
}

// Belt ports (slotPoses), sorter slots (insertPoses) and the select box.
public class SlotConfig : MonoBehaviour
{
    public Transform[] slotPoses;
    public Transform[] insertPoses;
    public Transform[] addonAreaCol;
    public Vector3 addonAreaCenter;
    public Vector3 selectCenter;
    public Vector3 selectSize;
    public float selectAlpha;
}

public class StorageDesc : MonoBehaviour
{
    public int colCount;
    public int rowCount;
}

public class BuildConditionConfig : MonoBehaviour
{
}

public class LODModelDesc : MonoBehaviour
{
    public MeshDataAsset[] lodMeshDatas;
}

// A model level kept as bytes: the vertex count, the vertices, the index count, the indices.
public class MeshDataAsset : ScriptableObject
{
    public byte[] bytes;
    public Material[] materials;
    public Material[] blueprintMaterials;
    public bool[] blueprintSubmeshIgnores;

    public static byte[] Encode(Mesh mesh)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        Vector3[] vertices = mesh.vertices;
        writer.Write(vertices.Length);
        foreach (Vector3 vertex in vertices)
        {
            writer.Write(vertex.x);
            writer.Write(vertex.y);
            writer.Write(vertex.z);
        }
        int[] triangles = mesh.triangles;
        writer.Write(triangles.Length);
        foreach (int index in triangles)
        {
            writer.Write(index);
        }
        return stream.ToArray();
    }

    public Mesh ToMesh()
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
        Vector3[] vertices = new Vector3[reader.ReadInt32()];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        int[] triangles = new int[reader.ReadInt32()];
        for (int i = 0; i < triangles.Length; i++)
        {
            triangles[i] = reader.ReadInt32();
        }
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        return mesh;
    }
}

// Function descriptors: PrefabDesc sets its is* flags from them.
public class TankDesc : MonoBehaviour { }
public class StationDesc : MonoBehaviour { }
public class DispenserDesc : MonoBehaviour { }
public class BattleBaseDesc : MonoBehaviour { }
public class AssemblerDesc : MonoBehaviour { }
public class LabDesc : MonoBehaviour { }
public class AccumulatorDesc : MonoBehaviour { }
public class SpraycosterDesc : MonoBehaviour { }
public class PilerDesc : MonoBehaviour { }
public class SplitterDesc : MonoBehaviour { }

// Keeps the assets that the game holds on to.
public static class VFPreload
{
    public static readonly List<Object> saved = new List<Object>();

    public static void SaveGameObjectResources(GameObject go)
    {
        saved.Add(go);
    }

    public static void SaveObject(Object obj)
    {
        saved.Add(obj);
    }

    public static void SaveMeshes(Mesh[] meshes)
    {
        saved.AddRange(meshes);
    }

    public static void SaveMaterials(Material[] mats)
    {
        saved.AddRange(mats);
    }
}

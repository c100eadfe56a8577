// Stand-in for Dyson Sphere Program: the storage window, its grid and its button.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIButton : MonoBehaviour
{
    public Button button;
}

public class UIStorageGrid : MonoBehaviour
{
    public bool editableFilter;
    public bool allowFilterIcon;
    private StorageComponent storage;
    private Material bgImageMat;

    private void Awake()
    {
        bgImageMat = new Material(Shader.Find("UI/Storage Grid"));
    }

    internal void Bind(StorageComponent _storage)
    {
        storage = _storage;
    }

    // Shades the locked (banned) slots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStorageBansDisplay()
    {
        bgImageMat.SetFloat("_Bans", storage != null ? storage.bans : 0);
    }
}

public class UIStorageWindow : MonoBehaviour
{
    public int storageId;
    public PlanetFactory factory;
    public UIStorageGrid storageUI;
    public UIButton bansButton;
    public Slider bansSlider;
    public Text bansValueText;
    public Transform windowTrans;
    private bool eventLock;

    private StorageComponent Storage
    {
        get
        {
            StorageComponent[] pool = factory != null ? factory.factoryStorage.storagePool : null;
            return pool != null && storageId > 0 && storageId < pool.Length ? pool[storageId] : null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen()
    {
        Bind();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStorageIdChange()
    {
        Bind();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        StorageComponent storage = Storage;
        if (storage != null)
        {
            bansValueText.text = storage.bans.ToString();
            storageUI.SetStorageBansDisplay();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBansSliderValueChange(float value)
    {
        StorageComponent storage = Storage;
        if (!eventLock && storage != null)
        {
            storage.SetBans((int)value);
            _OnUpdate();
        }
    }

    private void Update()
    {
        _OnUpdate();
    }

    private void Bind()
    {
        StorageComponent storage = Storage;
        storageUI.Bind(storage);
        if (storage == null)
        {
            return;
        }
        eventLock = true;
        bansSlider.minValue = 0f;
        bansSlider.maxValue = storage.size;
        bansSlider.wholeNumbers = true;
        bansSlider.value = storage.bans;
        eventLock = false;
        _OnUpdate();
    }
}

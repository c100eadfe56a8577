using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPTrashBuilding.Tests
{
    // The host, once per run: BepInEx adds the plug-in to a GameObject, the game loads its data
    // (LDBTool adds the trash building), a new game starts and the storage window is laid out.
    public sealed class GameFixture
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly UIStorageWindow Window;

        public GameFixture()
        {
            // Captures console output so tests can search it for the plug-in's log lines. It must
            // run before the plug-in is created, because the load message is written then.
            Console.SetOut(Log);
            // A fresh config folder for each run means an LDBTool.CustomID.cfg left by an earlier
            // run cannot pin the IDs. The tests read the file written here.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "dsp-trash-" + Guid.NewGuid().ToString("N"), "BepInEx", "config");
            // The plug-in must exist before LoadGame so that its patches and queued protos are in
            // place when the data loads.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            GameHost.LoadGame();
            GameHost.NewGame();
            Window = GameHost.CreateStorageWindow();
        }

        public ItemProto Item => LDB.items.Select(11999);
        public RecipeProto Recipe => LDB.recipes.Select(11998);
        public ModelProto Model => LDB.models.modelArray[Item.ModelIndex];

        // The first label of the window's capacity row.
        public string RowLabel => Window.bansSlider.transform.parent.GetComponentsInChildren<Text>(true)[0].text;

        public float BansShading
        {
            get
            {
                // Reads the private material through reflection, so renaming that field breaks
                // this property.
                Material material = (Material)typeof(UIStorageGrid).GetField("bgImageMat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Window.storageUI);
                return material.GetFloat("_Bans");
            }
        }
    }

    /// <summary>
    /// All test classes in this collection share one fixture, and with it one game state.
    /// </summary>
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}

// Stand-in for LDBTool (xiaoye97): queues protos and adds them to the game's data once it has loaded.
using System;
using System.Collections.Generic;

namespace xiaoye97
{
    public static class LDBTool
    {
        public static Action PreAddDataAction;
        public static Action PostAddDataAction;
        private static readonly List<Proto> queued = new List<Proto>();

        public static void PreAddProto(Proto proto)
        {
            queued.Add(proto);
        }

        public static void SetBuildBar(int category, int index, int itemId)
        {
            UIBuildMenu.protos[category, index] = LDB.items.Select(itemId);
        }

        // Host call, made by the game's start-up once its data has loaded.
        public static void OnDataLoaded()
        {
            if (PreAddDataAction != null)
            {
                PreAddDataAction();
            }
            foreach (Proto proto in queued)
            {
                if (proto is ModelProto model)
                {
                    LDB.models.dataArray = Append(LDB.models.dataArray, model);
                    LDB.models.modelArray[model.ID] = model;
                }
                else if (proto is ItemProto item)
                {
                    LDB.items.dataArray = Append(LDB.items.dataArray, item);
                }
                else if (proto is RecipeProto recipe)
                {
                    LDB.recipes.dataArray = Append(LDB.recipes.dataArray, recipe);
                }
            }
            if (PostAddDataAction != null)
            {
                PostAddDataAction();
            }
        }

        private static T[] Append<T>(T[] array, T proto)
        {
            Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = proto;
            return array;
        }
    }
}

// Stands in for the Tamarack mod: its plug-in, loaded by the loader. Once
// the game's shifting world is there it builds its island's camp (TamarackApi.CampBuilt); when
// the camp is gone it says the island was taken down (TamarackApi.IslandTakenDown) and builds
// it again when it can.
using BepInEx;
using TamarackIsland;
using UnityEngine;

namespace Tamarack
{
    [BepInPlugin(Guid, "Tamarack", "0.18.0")]
    public class MartelloTowerPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.alsatra.sailwind.martellotower";

        private bool _built;

        private void Update()
        {
            if (_built)
            {
                if (TamarackApi.CampRoot != null) return;
                _built = false;
                Logger.LogInfo("Dalkey Island's camp is gone - the island is taken down.");
                TamarackApi.TakenDown("the camp is gone");
                return;
            }
            GameObject world = GameObject.Find("_shifting world");
            if (world == null) return;
            _built = true;
            Transform camp = MartelloCamp.Build(world.transform);
            Logger.LogInfo("the camp built on " + camp.parent.name + ".");
        }
    }
}

using System;
using BepInEx;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The Oasis house part, once a plugin of its own, runs beside this one on its object,
        // its settings in this plugin's config file under "Oasis house" sections.
        private void StartOasisPart()
        {
            if (OasisHouseFix.OasisHouseFixPlugin.Instance != null) return;
            try
            {
                OasisHouseFix.OasisHouseFixPlugin part = gameObject.AddComponent<OasisHouseFix.OasisHouseFixPlugin>();
                part.Begin(new OasisHouseFix.OasisSettings(Config), Logger);
            }
            catch (Exception e) { Logger.LogWarning("Sailwind Farming: the Oasis house part did not start - " + e.Message); }
        }
    }
}

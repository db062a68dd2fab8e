/*
 * Removes this mod's own IMod instance from the mod list given to the InspectorsManager
 * constructor, by rebuilding the list in a prefix before the constructor runs.
 */
using System;
using System.Linq;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Mods;
using Mafi.Unity.Ui;

namespace OverclockingMod.HarmonyPatches
{
    [HarmonyPatch(typeof(InspectorsManager), MethodType.Constructor, new Type[]
    {
        typeof(AllImplementationsOf<IMod>),
        typeof(Mafi.Unity.Audio.AudioDb),
        typeof(Mafi.Unity.InputControl.CursorPickingManager),
        typeof(DependencyResolver),
        typeof(Mafi.Unity.UiStatic.Cursors.CursorManager),
        typeof(Mafi.Unity.IUnityInputMgr)
    })]
    public class InspectorsManagerPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref AllImplementationsOf<IMod> allMods)
        {
            if (allMods == null) return;
            
            var myModType = typeof(OverclockingMod);
            var modsArray = allMods.Implementations.Where(mod => mod.GetType() != myModType).ToArray();
            
            // Assigning through the ref parameter makes the constructor receive the new filtered
            // list instead of the original one.
            allMods = Activator.CreateInstance(typeof(AllImplementationsOf<IMod>), new object[] { modsArray }) as AllImplementationsOf<IMod>;
        }
    }
}

/*
 * Keeps the local player from walking, turning or attacking while one of the plug-in's windows is
 * open, so clicking a row or typing a leash size does not also drive the character. The game asks
 * PlayerController.TakeInput each frame whether input goes to the player; while KeeperUIManager
 * has a window open the answer is no.
 */
using HarmonyLib;

namespace AwayFromHome
{
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    public static class InputFocusPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (KeeperUIManager.IsOpen) __result = false;
        }
    }
}

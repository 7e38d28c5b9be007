using UnityEngine;

namespace JalnoNex
{
    // The Harmony patches that Plugin.Awake hooks onto the game; each hands on to the loaded plug-in.

    // After Campfire.Light_Rpc: a lit fire may rearm the starter kit.
    public static class CampfirePatch
    {
        public static void Postfix(Campfire __instance, bool updateSegment)
        {
            if (Plugin.Instance != null) Plugin.Instance.OnCampfireLit(__instance, updateSegment);
        }
    }

    // After Character.RPCA_Die, RPCA_SetDead and RPCA_Zombify: the player may be rekitted once revived.
    public static class DownPatch
    {
        public static void Postfix(Character __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.OnCharacterDown(__instance);
        }
    }

    // Around CharacterInput.Sample: while the menu is open the character samples no input, and
    // what was sampled before it opened is cleared.
    public static class MenuInputPatch
    {
        public static bool Prefix()
        {
            return Plugin.Instance == null || !Plugin.Instance.MenuOpen;
        }

        public static void Postfix(CharacterInput __instance)
        {
            if (Plugin.Instance != null && Plugin.Instance.MenuOpen) __instance.ResetInput();
        }
    }

    // After CursorHandler.Update: while the menu is open the cursor is free and shown.
    public static class MenuCursorPatch
    {
        public static void Postfix()
        {
            if (Plugin.Instance == null || !Plugin.Instance.MenuOpen) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}

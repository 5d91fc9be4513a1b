using HarmonyLib;
using UnityEngine;

namespace TesoroMod
{
    /// <summary>
    /// En los cofres del mod el inventario tiene las columnas y filas del propio
    /// cofre (como mucho 6x5).
    /// </summary>
    [HarmonyPatch(typeof(CrateInventoryUI), "GetCrateDimensions")]
    public static class ParcheHuecosCofre
    {
        public static void Postfix(CrateInventoryUI __instance, ref Vector2 __result)
        {
            // Other crates keep the game's own size.
            if (__instance.currentCrate == null)
            {
                return;
            }

            CofreItem c = __instance.currentCrate.GetComponent<CofreItem>();
            if (c == null)
            {
                return;
            }

            // Columns are clamped to 1..6 and rows to 1..5, so a zero or oversized chest still
            // gets a usable grid.
            __result = new Vector2(Mathf.Clamp(c.Columnas, 1, 6), Mathf.Clamp(c.Filas, 1, 5));
        }
    }
}

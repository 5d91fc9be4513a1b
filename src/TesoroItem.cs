using HarmonyLib;
using UnityEngine;

namespace TesoroMod
{
    /// <summary>
    /// Convierte un objeto suelto del juego en tesoro rebuscable.
    /// </summary>
    public class TesoroItem : ShipItem
    {
        // Mientras ocupa un hueco del cofre se ve a su tamaño de lupa; fuera de
        // él vuelve a su tamaño normal.
        public float LupaHueco = 1f;
        /// <summary>
        /// -10 keeps the frame gap above 2 from the start, so a treasure that was never slotted
        /// always resets to normal size.
        /// </summary>
        public int UltimoHueco = -10;

        public override void ExtraLateUpdate()
        {
            base.ExtraLateUpdate();

            // Frames since the slot last set the magnified size. For example, if it was stamped at
            // frame 100, then at frame 103 the gap is 3 and the size resets.
            int hace = Time.frameCount - UltimoHueco;

            // Con holgura de dos frames, para no cambiar de tamaño a cada frame.
            if (hace > 2 && transform.localScale != Vector3.one)
            {
                transform.localScale = Vector3.one;
            }
        }
    }

    [HarmonyPatch(typeof(CrateInventoryButton), "UpdateItemPos")]
    public static class ParcheLupaHueco
    {
        public static void Postfix(ShipItem ___currentItem)
        {
            TesoroItem t = ___currentItem as TesoroItem;
            if (t == null)
            {
                return;
            }

            // The stamp is set on every call, so ExtraLateUpdate keeps the magnified size while
            // this runs.
            t.UltimoHueco = Time.frameCount;
            t.transform.localScale = Vector3.one * t.LupaHueco;
        }
    }

    [HarmonyPatch(typeof(CrateInventoryButton), "PutItemBack")]
    public static class ParcheLupaGuardar
    {
        // Al colocarlo vuelve a su tamaño normal.
        public static void Prefix(ShipItem ___currentItem)
        {
            TesoroItem t = ___currentItem as TesoroItem;
            if (t == null)
            {
                return;
            }

            // The item no longer counts as recently slotted.
            t.UltimoHueco = -10;
            t.transform.localScale = Vector3.one;
        }
    }
}

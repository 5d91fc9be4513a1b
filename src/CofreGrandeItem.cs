/*
 * Toggles a sold chest open or shut on alternate activation, but only while nobody holds it, and
 * each late update eases a child named "tapa" toward the matching angle about its local X axis.
 */
using UnityEngine;

namespace TesoroMod
{
    /// <summary>
    /// Cofre grande (un mueble del barco) con tapa móvil: se abre/cierra con el
    /// botón derecho.
    /// </summary>
    public class CofreGrandeItem : ShipItem
    {
        /// <summary>
        /// Open lid angle in degrees about local X. At Velocidad, 150 degrees per second, a full
        /// swing from 0 takes about 0.67 s.
        /// </summary>
        private const float Abierta = -100f;
        private const float Velocidad = 150f;

        private Transform tapa;
        private float angulo;
        private bool abierto;

        public override void OnLoad()
        {
            base.OnLoad();
            if (Plugin.Instancia != null)
            {
                value = Plugin.Instancia.PrecioCofreGrande;
            }
            UpdateLookText();
        }

        public override void UpdateLookText()
        {
            base.UpdateLookText();
            if (sold)
            {
                lookText = "";
                description = "";
            }
        }

        public override void OnAltActivate()
        {
            base.OnAltActivate();

            if (sold && held == null)
            {
                abierto = !abierto;
            }
        }

        public override void ExtraLateUpdate()
        {
            base.ExtraLateUpdate();

            if (tapa == null)
            {
                // The lid is looked up lazily. If no child has this name, the method returns every
                // frame and the lid never moves.
                tapa = transform.Find("tapa");
                if (tapa == null)
                {
                    return;
                }
            }

            float destino = abierto ? Abierta : 0f;
            // Once the lid has reached its target angle, the rotation is no longer written.
            if (Mathf.Approximately(angulo, destino))
            {
                return;
            }

            angulo = Mathf.MoveTowards(angulo, destino, Velocidad * Time.deltaTime);
            tapa.localRotation = Quaternion.Euler(angulo, 0f, 0f);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace TesoroMod
{
    [DefaultExecutionOrder(1000)] // corre detras de ShipItem.LateUpdate
    public class BotellaItem : ShipItem
    {
        // El texto base de la botella. ShipItem lo limpia cuando lo vendes o lo recoges
        // por primera vez, asi que aqui solo lo ponemos cuando esta --vendida de verdad--.
        const string TextoSuelta = "message in a bottle";
        const string TextoEnMano = "message in a bottle\npress R to open it";

        /// <summary>
        /// Each bottle adds itself on its first ExtraLateUpdate; apuntada keeps it from being added
        /// twice.
        /// </summary>
        public static readonly HashSet<BotellaItem> Todas = new HashSet<BotellaItem>();
        bool apuntada;

        // El boton alt/reload, filtrado por flanco.
        bool pulsadoEsteFotograma;
        bool botonLiberado = true;
        bool pulsadoAntes;
        bool abierta;

        // Al comprarla hay que soltar el boton antes de poder abrirla.
        public override void OnBuy()
        {
            // The key may still be down from buying, so opening stays locked until a frame passes
            // with it released.
            botonLiberado = false;
        }

        // OnAltHeld del juego = el input reload.
        public override void OnAltHeld()
        {
            pulsadoEsteFotograma = true;
        }

        public override void ExtraLateUpdate()
        {
            // OnAltHeld only sets the flag while the key is down, so it is cleared here and a
            // frame without the call counts as released; flanco is true only on the first held
            // frame.
            bool pulsado = pulsadoEsteFotograma;
            pulsadoEsteFotograma = false;
            bool flanco = pulsado && !pulsadoAntes;
            pulsadoAntes = pulsado;
            if (!pulsado) botonLiberado = true;

            if (!apuntada)
            {
                apuntada = true;
                Todas.Add(this);
            }

            // El texto segun este suelta o en la mano.
            if (sold)
            {
                string esperado = held != null ? TextoEnMano : TextoSuelta;
                if (lookText != esperado) lookText = esperado;
            }

            // Abrir con la propia tecla.
            if (held == null || abierta) return;
            if (flanco && sold && botonLiberado && Plugin.Instancia != null)
            {
                abierta = true;
                Plugin.Instancia.AbrirBotella(this);
            }
        }
    }
}

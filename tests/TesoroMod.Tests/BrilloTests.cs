/*
 * Checks the glow: the single Destello whose botella is a given bottle, found by Brillo. The
 * engine is stepped frame by frame, and each frame records whether the glow's Renderer is enabled
 * and which material color it shows. BotellaAlMar clears the world, puts the player at sea and
 * forces one wreck, so exactly one sold bottle exists. Tests that turn the sun to -50 degrees for
 * night always set it back to +50 in finally, because the collection shares one world with the
 * other test classes.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TesoroMod.Tests
{
    [Collection("mundo")]
    public class BrilloTests
    {
        static Renderer Brillo(BotellaItem b)
        {
            return Jugador.Vivos<Destello>().Single(d => d.botella == b).GetComponent<Renderer>();
        }

        // En cuantos de los fotogramas de un tiempo se ve el brillo, y de que color.
        static int Visto(Renderer r, float segundos, ref Color color)
        {
            int n = 0;
            // The frame count is seconds / Time.deltaTime, rounded. The asserts below imply 50
            // frames per second, so 2 s is 100 frames and 0.5 s is 25.
            for (int i = 0; i < Mathf.RoundToInt(segundos / Time.deltaTime); i++)
            {
                Motor.Fotograma();
                // color keeps the color of the last frame in which the glow was on. It stays
                // untouched if the glow never shows.
                if (r.enabled) { n++; color = r.sharedMaterial.color; }
            }
            return n;
        }

        static BotellaItem BotellaAlMar()
        {
            Jugador.Limpiar();
            Jugador.AlMar();
            Naufragio.Instancia.Forzar();
            Jugador.Esperar(2f);
            return Jugador.Vivos<BotellaItem>().Single(b => b.sold);
        }

        [Fact]
        public void LaBotellaSueltaBrillaDeDiaAmarilloYDeNocheVerde()
        {
            BotellaItem b = BotellaAlMar();
            Renderer r = Brillo(b);
            Color color = default(Color);
            int dia = Visto(r, 8f, ref color);
            // By day the glow blinks: over 8 s (400 frames) it must be on in 50 to 100 of them.
            Assert.InRange(dia, 25 * 2, 25 * 4);
            // Alpha is copied from the sampled color itself, so only RGB is checked.
            Assert.Equal(new Color(1f, 0.95f, 0.75f, color.a), color);

            global::Mundo.Sol.transform.rotation = Quaternion.Euler(-50f, 330f, 0f);
            try
            {
                // At night the glow is on in every one of the 100 frames.
                Assert.Equal(100, Visto(r, 2f, ref color));
                Assert.Equal(new Color(0.45f, 1f, 0.7f, color.a), color);
                float cerca = r.transform.localScale.x;
                Jugador.Ir(b.transform.position + new Vector3(-100f, 1.2f, 0f));
                Visto(r, 0.1f, ref color);
                // Moving 100 m away must enlarge the glow, so its scale follows the distance from
                // the camera.
                Assert.True(r.transform.localScale.x > cerca);
            }
            finally { global::Mundo.Sol.transform.rotation = Quaternion.Euler(50f, 330f, 0f); }
        }

        [Fact]
        public void DosBotellasSueltasDestellanCadaUnaConSuColor()
        {
            Random.InitState(4);
            BotellaItem a = BotellaAlMar();
            Jugador.Mirar(new Vector3(0f, 1.7f, 100f));
            Naufragio.Instancia.Forzar();
            Jugador.Esperar(2f);
            Renderer ra = Brillo(a), rb = Brillo(Jugador.Vivos<BotellaItem>().Single(b => b.sold && b != a));
            int distintos = 0;
            for (int i = 0; i < 50 * 20; i++)
            {
                Motor.Fotograma();
                // Counts frames in which both glows are on yet show different colors. One such
                // frame is enough to pass.
                if (ra.enabled && rb.enabled && !ra.sharedMaterial.color.Equals(rb.sharedMaterial.color)) { distintos++; }
            }
            Assert.True(distintos > 0);
        }

        [Fact]
        public void ElBrilloSeApagaEnLaManoEnUnHuecoABordoYFueraDelMar()
        {
            BotellaItem b = BotellaAlMar();
            Renderer r = Brillo(b);
            global::Mundo.Sol.transform.rotation = Quaternion.Euler(-50f, 330f, 0f);
            Color color = default(Color);
            try
            {
                Jugador.Mano.PickUpItem(b);
                Assert.Equal(0, Visto(r, 0.5f, ref color));
                Jugador.Mano.DropItem();
                b.transform.position = new Vector3(25f, 0.5f, 0f);
                // Dropped back at y 0.5, the glow shows in all 25 frames. The later checks put the
                // bottle in a crate, aboard the player's boat, at y 1.3 and at y -3.1, and each
                // expects the glow in no frame.
                Assert.Equal(25, Visto(r, 0.5f, ref color));

                CrateInventory caja = Jugador.Vivos<CrateInventory>().First();
                caja.InsertItem(b);
                Assert.Equal(0, Visto(r, 0.5f, ref color));
                CrateInventoryUI.instance.Abrir(caja.GetComponent<ShipItemCrate>());
                CrateInventoryUI.instance.Sacar(caja.Contenido.IndexOf(b));
                CrateInventoryUI.instance.Cerrar();
                b.transform.position = new Vector3(25f, 0.5f, 0f);
                Assert.Equal(25, Visto(r, 0.5f, ref color));

                b.currentActualBoat = global::Mundo.Jugador;
                Assert.Equal(0, Visto(r, 0.5f, ref color));
                b.currentActualBoat = null;

                b.transform.position = new Vector3(25f, 1.3f, 0f);
                Assert.Equal(0, Visto(r, 0.5f, ref color));
                b.transform.position = new Vector3(25f, -3.1f, 0f);
                Assert.Equal(0, Visto(r, 0.5f, ref color));
            }
            finally { global::Mundo.Sol.transform.rotation = Quaternion.Euler(50f, 330f, 0f); }
        }
    }
}

/*
 * Drives the shipwreck trigger by moving the player's boat frame by frame and counting "NAUFRAGIO:
 * restos a" log lines. Preparar keeps the chance at 0 while the boat settles at sea and a minute
 * of game time passes, clears the world, then sets the chance to 1 so every 5 s check succeeds.
 * Dispose sets the chance back to 0 after each test.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TesoroMod.Tests
{
    [Collection("mundo")]
    public class NaufragioTests : System.IDisposable
    {
        const string Restos = "NAUFRAGIO: restos a";
        readonly MundoCargado mundo;
        public NaufragioTests(MundoCargado m) { mundo = m; }
        public void Dispose() { Jugador.Ajustar("Shipwreck", "Chance", 0f); }

        /// <summary>
        /// Quieto en mar abierto hasta que la velocidad medida es 0, pasado el primer minuto de
        /// partida; luego, cada 5 s una tirada que siempre acierta.
        /// </summary>
        void Preparar()
        {
            Jugador.Ajustar("Shipwreck", "Chance", 0f);
            Jugador.Ajustar("Shipwreck", "CheckEverySeconds", 5f);
            Jugador.AlMar();
            // Waits at least 4.5 s, or longer if needed to pass 62 s of game time.
            Jugador.Esperar(Mathf.Max(4.5f, 62f - Time.time));
            Jugador.Limpiar();
            Jugador.Ajustar("Shipwreck", "Chance", 1f);
        }

        // Navega hacia donde mira la camara y dice cuantos restos aparecieron.
        int Navegar(float velocidad, float segundos)
        {
            int antes = mundo.Veces(Restos);
            // The heading is the camera's forward flattened onto the horizontal plane and
            // normalized, so camera pitch never changes the speed.
            Vector3 rumbo = Vector3.ProjectOnPlane(Jugador.Camara.forward, Vector3.up).normalized;
            for (int i = 0; i < Mathf.RoundToInt(segundos / Time.deltaTime); i++)
            {
                global::Mundo.Jugador.position += rumbo * velocidad * Time.deltaTime;
                Motor.Fotograma();
            }
            return mundo.Veces(Restos) - antes;
        }

        [Fact]
        public void NavegandoAparecenRestosDelante()
        {
            Preparar();
            Vector3 desde = Jugador.Camara.position;
            Assert.True(Navegar(5f, 12f) >= 1);
            Jugador.Esperar(2f);
            ShipItem[] restos = Jugador.Vivos<ShipItem>().Where(s => s.sold && s.transform.position.x > desde.x + 100f).ToArray();
            Assert.Contains(restos, s => s is BotellaItem);
            ShipItem barril = restos.Single(s => new[] { 10, 11, 13 }.Contains(s.GetComponent<SaveablePrefab>().prefabIndex));
            Assert.InRange(barril.health, 8f, 60f);
            Assert.Contains(restos, s => s.name == "driftwood");
            CrateInventory caja = restos.Select(s => s.GetComponent<CrateInventory>()).Single(c => c != null);
            Assert.InRange(caja.Contenido.Count, 3, 7);
            foreach (ShipItem r in restos)
            {
                Vector3 d = r.transform.position - desde;
                // Every piece must lie within 46 degrees of the +x axis, seen from the start
                // point, and 130 to 380 m away horizontally.
                Assert.InRange(Mathf.Abs((float)System.Math.Atan2(d.z, d.x) * 180f / Mathf.PI), 0f, 46f);
                Assert.InRange(new Vector3(d.x, 0f, d.z).magnitude, 130f, 380f);
            }
        }

        [Fact]
        public void NoHayRestosDespacioConBotellaAFloteConDosMapasNiCercaDeTierra()
        {
            Preparar();
            // Each block below expects no new debris: sailing at only 1 m/s, with a forced wreck's
            // bottle still afloat, with two sold map items, and heading toward an island, where
            // the log must gain a "hay tierra cerca" line instead.
            Assert.Equal(0, Navegar(1f, 12f));

            Naufragio.Instancia.Forzar();
            Jugador.Esperar(2f);
            Assert.Equal(0, Navegar(5f, 12f));

            Jugador.Limpiar();
            for (int i = 0; i < 2; i++) { Object.Instantiate(PrefabsDirectory.instance.directory[Mapas.Base + i]).GetComponent<ShipItem>().sold = true; }
            Assert.Equal(0, Navegar(5f, 12f));

            Jugador.Limpiar();
            Vector3 isla = Jugador.Isla(global::Mundo.Islas[0]);
            // Starts 700 m in -x from a point 775 m off the island's centre on z, and looks along
            // +x toward that point.
            Jugador.Ir(isla + new Vector3(-700f, 1.7f, -775f));
            Jugador.Mirar(isla + new Vector3(0f, 1.7f, -775f));
            int tierra = mundo.Veces("hay tierra cerca");
            Assert.Equal(0, Navegar(5f, 12f));
            Assert.True(mundo.Veces("hay tierra cerca") > tierra);
        }

        [Fact]
        public void LosRestosLejanosSeQuitanTrasCincoSegundosSalvoLoQueTeLlevas()
        {
            Preparar();
            Naufragio.Instancia.Forzar();
            Jugador.Esperar(2f);
            ShipItem[] restos = Jugador.Vivos<ShipItem>().Where(s => s.sold).ToArray();
            BotellaItem botella = restos.OfType<BotellaItem>().Single();
            ShipItem[] dentro = restos.Select(s => s.GetComponent<CrateInventory>()).Single(c => c != null).Contenido.ToArray();
            Jugador.Mano.PickUpItem(botella);
            Vector3 lejos = Jugador.Camara.position + new Vector3(0f, 0f, 600f);

            Jugador.Ir(lejos);
            Jugador.Esperar(4f);
            Jugador.AlMar();
            Jugador.Ir(lejos);
            Jugador.Esperar(4f);
            // After two 4 s stays away, split by AlMar, everything must still exist.
            // UnityEngine.Object's == makes destroyed objects compare equal to null.
            Assert.All(restos, s => Assert.True(s != null));

            Jugador.Esperar(2f);
            // Two more seconds must remove every piece except the held bottle, including the
            // crate's contents.
            Assert.All(restos.Where(s => s != botella).Concat(dentro), s => Assert.True(s == null));
            Assert.True(botella != null);
        }
    }
}

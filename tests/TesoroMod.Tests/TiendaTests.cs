/*
 * Checks the treasure shop and map flow against the loaded game world: the bottle for sale at
 * HappyBay, buying it and breaking it open into a treasure map, and the treasure spawning near its
 * hiding place. It also checks that site picking skips taken sites and, with Scrambled Seas
 * loaded, the lagoon, and that the locate key appends a line to a text file. The tests drive a
 * simulated player through `Jugador` and read the shared log from the `MundoCargado` fixture.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TesoroMod.Tests
{
    /// <summary>Un plug-in de nombre "scrambled" que el cargador encuentra en la carpeta de las pruebas.</summary>
    [BepInPlugin("pruebas.scrambled", "Scrambled Seas", "1.0.0")]
    public class ScrambledSeas : BaseUnityPlugin { }

    /// <summary>
    /// Being in the "mundo" collection, these tests never run in parallel with other tests in that
    /// collection, so they can share one loaded world and its registered plugins.
    /// </summary>
    [Collection("mundo")]
    public class TiendaTests
    {
        /// <summary>
        /// This scene name is used both to find the scene and to get the island position from
        /// `Jugador.Isla`.
        /// </summary>
        const string HappyBay = "island 18 M (HappyBay)";
        readonly MundoCargado mundo;
        public TiendaTests(MundoCargado m) { mundo = m; }

        static BotellaItem BotellaEnVenta()
        {
            // The wait gives the stall time to spawn its stock before the lookup.
            Jugador.Esperar(1.2f);
            Transform puesto = UnityEngine.SceneManagement.SceneManager.GetSceneByName(HappyBay).GetRootGameObjects()[0].transform.Find("botella spawner");
            Assert.NotNull(puesto);
            // `Single` throws unless exactly one bottle under the spawner is still unsold, so
            // every test must begin with one bottle on offer.
            return puesto.GetComponentsInChildren<BotellaItem>().Single(b => !b.sold);
        }

        [Fact]
        public void LaTiendaVendeUnaBotellaBajoElPuesto()
        {
            BotellaItem b = BotellaEnVenta();
            Assert.Equal(50, b.value);
            // The bottle is expected 2 units straight above the island's reference point.
            Assert.Equal(Jugador.Isla(HappyBay) + new Vector3(0f, 2f, 0f), b.transform.position);
        }

        [Fact]
        public void LaBotellaCompradaSeAbreYDaUnMapaLibre()
        {
            Jugador.Limpiar();
            BotellaItem b = BotellaEnVenta();
            // This puts the player 1.7 units above and 1 unit behind the bottle, close enough to
            // buy it.
            Jugador.Ir(b.transform.position + new Vector3(0f, 1.7f, 1f));
            Jugador.Comprar(b);
            Assert.Equal("message in a bottle\npress R to open it", b.lookText);
            // The message count is read before opening, so the later assertion requires exactly
            // one new message whatever earlier tests logged.
            int avisos = mundo.Veces("You break the bottle");
            Jugador.Alt(1);
            Jugador.Esperar(1f);
            MapaTesoro mapa = Jugador.Mano.EnMano.GetComponent<MapaTesoro>();
            Assert.NotNull(mapa);
            Assert.Equal(new[] { mapa }, Mapas.Activos());
            // Unity's overloaded `==` reports a destroyed object as null, so this shows the bottle
            // was destroyed.
            Assert.True(b == null);
            Assert.Equal(avisos + 1, mundo.Veces("You break the bottle"));
            Assert.Contains("suena 'botella rota'", mundo.Registro);
        }

        [Fact]
        public void LaBotellaNoSeAbreHastaSoltarElBotonTrasComprarla()
        {
            Jugador.Limpiar();
            BotellaItem b = BotellaEnVenta();
            Jugador.Ir(b.transform.position + new Vector3(0f, 1.7f, 1f));
            // With the alt button still held during the purchase, that press must not open the
            // bottle. It opens only after the button is released and pressed again.
            Jugador.Mano.botonAlt = true;
            Jugador.Comprar(b);
            Jugador.Esperar(0.5f);
            Assert.Same(b, Jugador.Mano.EnMano);
            Jugador.Mano.botonAlt = false;
            Jugador.Esperar(0.1f);
            Jugador.Alt(1);
            Jugador.Esperar(0.5f);
            Assert.NotNull(Jugador.Mano.EnMano.GetComponent<MapaTesoro>());
        }

        [Fact]
        public void ConElMapaElTesoroSaleEnSuEscondite()
        {
            Jugador.Limpiar();
            // Buying the map for site 3 directly skips the bottle step.
            ShipItem mapa = Object.Instantiate(PrefabsDirectory.instance.directory[Mapas.Base + 3]).GetComponent<ShipItem>();
            Jugador.Esperar(0.1f);
            Jugador.Comprar(mapa);
            Escondites.Sitio sitio = Escondites.Lista[3];
            Vector3 punto = Jugador.Isla(sitio.Isla) + sitio.Local;
            Jugador.Ir(punto + new Vector3(59f, 1.7f, 0f));
            Jugador.Esperar(5f);
            Assert.True(mapa.GetComponent<MapaTesoro>().Encontrado);
            Assert.Empty(Mapas.Activos());
            // The treasure is any `ShipItem` other than the map that lies within 2 units of the
            // hiding spot.
            Assert.Contains(Jugador.Vivos<ShipItem>(), s => s != mapa && Vector3.Distance(s.transform.position, punto) < 2f);
        }

        [Fact]
        public void ElegirSitioDejaFueraLosMapasActivosYLaLagunaConScrambled()
        {
            Jugador.Limpiar();
            Assert.True(Mapas.ConScrambledSeas());
            for (int i = 0; i < 15; i++)
            {
                // Lagoon sites get no map, so the only thing that can exclude them is the
                // Scrambled Seas rule.
                if (Escondites.Lista[i].Isla.ToLower().Contains("lagoon")) { continue; }
                // Each map marked sold makes its site count as taken, which leaves only sites 15
                // and 16 free.
                Object.Instantiate(PrefabsDirectory.instance.directory[Mapas.Base + i]).GetComponent<ShipItem>().sold = true;
            }
            Random.InitState(7);
            // With seed 7, 100 draws must produce only 15 and 16.
            int[] sitios = Enumerable.Range(0, 100).Select(_ => Mapas.ElegirSitio()).Distinct().OrderBy(x => x).ToArray();
            Assert.Equal(new[] { 15, 16 }, sitios);

            // Sin el plug-in scrambled, la laguna vuelve a contar.
            PluginInfo scrambled = Chainloader.PluginInfos["pruebas.scrambled"];
            Chainloader.PluginInfos.Remove("pruebas.scrambled");
            // Setting the cached `scrambled` field to -1 makes `Mapas` check for the plugin again,
            // which it does both after removing the plugin and after restoring it in the finally
            // block.
            Traverse.Create(typeof(Mapas)).Field("scrambled").SetValue(-1);
            // Site 10 has no map from the loop, so once the lagoon counts again it must be drawn
            // at some point.
            try { Assert.Contains(10, Enumerable.Range(0, 100).Select(_ => Mapas.ElegirSitio())); }
            finally
            {
                Chainloader.PluginInfos["pruebas.scrambled"] = scrambled;
                Traverse.Create(typeof(Mapas)).Field("scrambled").SetValue(-1);
                Jugador.Limpiar();
            }
        }

        [Fact]
        public void LaTeclaLocalizarApuntaElEscondite()
        {
            Jugador.Limpiar();
            Jugador.Ajustar("Treasure", "LocateKey", KeyCode.L);
            string archivo = Path.Combine(Path.GetDirectoryName(Plugin.Instancia.Info.Location), "escondites_marcados.txt");
            // The file keeps lines from earlier runs, so the assertion counts relative to its
            // starting length.
            int antes = File.Exists(archivo) ? File.ReadAllLines(archivo).Length : 0;
            Vector3 isla = Jugador.Isla(HappyBay);
            Jugador.Ir(isla + new Vector3(10f, 4f, 10f));
            Jugador.Mirar(isla + new Vector3(12f, 1f, 10f));
            Input.Pulsar(KeyCode.L);
            Motor.Fotograma();
            string[] lineas = File.ReadAllLines(archivo);
            Assert.Equal(antes + 1, lineas.Length);
            // The hit point is written with three decimals separated by "; ", followed by the name
            // of the object that was hit.
            Assert.Contains("| " + HappyBay + " | punto 12.000; 1.000; 10.000 | toca 'terrain'", lineas.Last());
            Assert.Contains("escondite marcado", mundo.Registro);
        }
    }
}

/*
 * Exercises the chests and treasures spawned through Naufragio.Instancia: grid size from settings,
 * the big chest's lid, treasure scaling in the crate UI, loot rolls and weighted treasure types.
 * Nuevo waits a second and expects exactly one sold item of the asked type. mundo.Veces counts
 * over the whole shared run, so tests compare against a count taken beforehand.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TesoroMod.Tests
{
    [Collection("mundo")]
    public class CofresTests
    {
        readonly MundoCargado mundo;
        public CofresTests(MundoCargado m) { mundo = m; }

        static T Nuevo<T>() where T : ShipItem
        {
            Jugador.Esperar(1f);
            return Jugador.Vivos<T>().Single(s => s.sold);
        }

        static Vector2 Rejilla(ShipItemCrate caja)
        {
            // The UI is opened and given one frame so that GetCrateDimensions reports this crate's
            // grid; then it is closed again.
            CrateInventoryUI.instance.Abrir(caja);
            Motor.Fotograma();
            Vector2 d = CrateInventoryUI.instance.GetCrateDimensions();
            CrateInventoryUI.instance.Cerrar();
            return d;
        }

        [Fact]
        public void ElCofreTieneSuRejillaSuPrecioYSuNombre()
        {
            Jugador.Limpiar();
            Jugador.AlMar();
            Jugador.Ajustar("Treasure", "ChestColumns", 4);
            Jugador.Ajustar("Treasure", "ChestRows", 2);
            Random.InitState(3);
            Naufragio.Instancia.ProbarCofre();
            CofreItem cofre = Nuevo<CofreItem>();
            Assert.Equal(1000, cofre.value);
            Assert.Equal("treasure chest", cofre.lookText);
            Assert.Equal(new Vector2(4, 2), Rejilla(cofre));
            ShipItemCrate otra = Object.Instantiate(PrefabsDirectory.instance.directory[1]).GetComponent<ShipItemCrate>();
            otra.sold = true;
            // A plain crate from prefab 1 keeps its 3 by 3 grid, so the settings affect only the
            // chest.
            Assert.Equal(new Vector2(3, 3), Rejilla(otra));

            Jugador.Ajustar("Treasure", "ChestColumns", 9);
            Jugador.Ajustar("Treasure", "ChestRows", 0);
            // Out-of-range settings are clamped: 9 columns give 6, and 0 rows give 1. Below, 0
            // columns give 1 and 7 rows give 5. The same chest changes without being respawned, so
            // the grid follows the current settings.
            Assert.Equal(new Vector2(6, 1), Rejilla(cofre));
            Jugador.Ajustar("Treasure", "ChestColumns", 0);
            Jugador.Ajustar("Treasure", "ChestRows", 7);
            Assert.Equal(new Vector2(1, 5), Rejilla(cofre));
            // Sets 4 by 2 again for the tests that follow in the shared world.
            Jugador.Ajustar("Treasure", "ChestColumns", 4);
            Jugador.Ajustar("Treasure", "ChestRows", 2);
        }

        [Fact]
        public void ElCofreGrandeAbreYCierraLaTapaConAlt()
        {
            Jugador.Limpiar();
            Jugador.AlMar();
            Naufragio.Instancia.ProbarCofreGrande();
            CofreGrandeItem grande = Nuevo<CofreGrandeItem>();
            Assert.Equal(18350, grande.value);
            Assert.Equal("", grande.lookText);
            Transform tapa = grande.transform.Find("tapa");
            Jugador.Mirar(grande.transform.position);
            Jugador.Alt(1);
            Jugador.Esperar(0.3f);
            // Alt(1) starts the lid swinging. After 0.3 s it is partway, 40 to 60 degrees from
            // closed; after 1.3 s it rests at -100 degrees about X, to two decimals. A second
            // Alt(1) closes it.
            Assert.InRange(Quaternion.Angle(tapa.localRotation, Quaternion.identity), 40f, 60f);
            Jugador.Esperar(1f);
            Assert.Equal(0f, Quaternion.Angle(tapa.localRotation, Quaternion.Euler(-100f, 0f, 0f)), 2);
            Jugador.Alt(1);
            Jugador.Esperar(1f);
            Assert.Equal(0f, Quaternion.Angle(tapa.localRotation, Quaternion.identity), 2);
        }

        [Fact]
        public void LosTesorosSeVenConLupaEnSuHuecoYASuTamanoFuera()
        {
            Jugador.Limpiar();
            Jugador.AlMar();
            Naufragio.Instancia.ProbarCofre();
            CofreItem cofre = Nuevo<CofreItem>();
            CrateInventoryUI.instance.Abrir(cofre);
            Jugador.Esperar(0.1f);
            TesoroItem[] dentro = cofre.GetComponent<CrateInventory>().Contenido.Cast<TesoroItem>().ToArray();
            // While the crate UI is open, every stored treasure is scaled uniformly to its own
            // LupaHueco, and at least one of those values differs from 1.
            Assert.All(dentro, t => Assert.Equal(Vector3.one * t.LupaHueco, t.transform.localScale));
            Assert.Contains(dentro, t => t.LupaHueco != 1f);
            TesoroItem sacado = (TesoroItem)CrateInventoryUI.instance.Sacar(0);
            Jugador.Esperar(0.1f);
            // Taking a treasure out restores its scale at once; closing the UI restores the rest.
            Assert.Equal(Vector3.one, sacado.transform.localScale);
            CrateInventoryUI.instance.Cerrar();
            Assert.All(dentro, t => Assert.Equal(Vector3.one, t.transform.localScale));
        }

        [Fact]
        public void LasPruebasDanRestosCofresConPremioPorTurnoLosOchoTesorosYElCofreGrande()
        {
            Jugador.Limpiar();
            Jugador.AlMar();
            Naufragio.Instancia.Forzar();
            Jugador.Esperar(2f);
            Assert.Contains(Jugador.Vivos<BotellaItem>(), b => b.sold && Mathf.Abs(b.transform.position.x - 25f) < 0.01f);

            Random.InitState(11);
            List<int> premios = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                Jugador.Limpiar();
                Naufragio.Instancia.ProbarCofre();
                Jugador.Esperar(2f);
                premios.AddRange(Jugador.Vivos<ShipItemCrate>().Where(c => c.sold && !(c is CofreItem)).Select(c => c.GetComponent<SaveablePrefab>().prefabIndex));
            }
            // With seed 11, three chest trials yield two non-chest crates in all, prefabs 22 and
            // 226. So a prize is rolled per trial and is not given every time.
            Assert.Equal(new[] { 22, 226 }, premios.OrderBy(x => x));

            int cofres = mundo.Veces("COFRE: creado con");
            for (int i = 0; i < 8; i++) { Naufragio.Instancia.ProbarTesoro(); Jugador.Esperar(1f); }
            foreach (string t in new[] { "taberna", "tabaco", "lana y cuero", "contrabandista", "noble", "especiero", "gourmet" })
            {
                Assert.Contains("TESORO: " + t, mundo.Registro);
            }
            // Eight treasure trials must hit all seven named types and add exactly one chest log
            // line, which lists both the ceremonial cross and the silver chalice.
            Assert.Equal(cofres + 1, mundo.Veces("COFRE: creado con"));
            Assert.Contains(mundo.Registro.Split('\n'), l => l.Contains("COFRE: creado con") && l.Contains("ceremonial cross") && l.Contains("silver chalice"));

            Jugador.Limpiar();
            Naufragio.Instancia.ProbarCofreGrande();
            Assert.Equal(2f, Vector3.Distance(Nuevo<CofreGrandeItem>().transform.position, Jugador.Camara.position), 2);
        }

        [Fact]
        public void ElBotinYSuRecorte()
        {
            Random.InitState(5);
            Dictionary<int, int> gemas = new Dictionary<int, int>();
            for (int i = 0; i < 2000; i++)
            {
                List<int> b = Tesoros.BotinAlAzar();
                // Every roll has 2 or 3 doubloons, one ingot, 2 or 3 gems from 24706..24711, and 5
                // to 10 items in all.
                Assert.InRange(b.Count(x => x == Tesoros.Doblon.Indice), 2, 3);
                Assert.Equal(1, b.Count(x => x == Tesoros.Lingote.Indice));
                Assert.InRange(b.Count(x => x >= 24706 && x <= 24711), 2, 3);
                Assert.InRange(b.Count, 5, 10);
                foreach (int g in b.Where(x => x >= 24706 && x <= 24711)) { gemas[g] = gemas.TryGetValue(g, out int n) ? n + 1 : 1; }
            }
            // Pesos: topacio y citrino 3, amatista 2.5, rubi y zafiro 1.5, esmeralda 1 (de 12.5).
            float total = gemas.Values.Sum();
            float[] esperado = { 1.5f, 3f, 3f, 1f, 1.5f, 2.5f };
            // Each gem's share must match its weight over 12.5 to one decimal. For example, 3 /
            // 12.5 = 0.24 compares as 0.2.
            for (int i = 0; i < 6; i++) { Assert.Equal(esperado[i] / 12.5f, gemas[24706 + i] / total, 1); }

            int[] todo = { 1, 2, 3, 4, 5 };
            // Recortar returns the very same array when the limit equals its length, and the first
            // n items when the limit is smaller.
            Assert.Same(todo, Tesoros.Recortar(todo, 5));
            Assert.Equal(new[] { 1, 2, 3 }, Tesoros.Recortar(todo, 3));
        }

        [Fact]
        public void ElTipoDeTesoroSaleSegunSuPeso()
        {
            Random.InitState(9);
            string[] tipos = { "cofre pirata", "taberna", "tabaco", "lana y cuero", "contrabandista", "noble", "especiero", "gourmet" };
            int[] antes = tipos.Select(t => mundo.Veces("TESORO: " + t)).ToArray();
            // Only the first step of each CrearTesoro enumerator runs, and that step is enough for
            // the type to be logged.
            for (int i = 0; i < 2000; i++) { Naufragio.Instancia.CrearTesoro(Vector3.zero).MoveNext(); }
            float[] pesos = { 10f, 22f, 20f, 17f, 12f, 9f, 6f, 4f };
            for (int i = 0; i < tipos.Length; i++)
            {
                // The weights add up to 100, so each type's share of the 2000 draws must equal
                // weight / 100 to one decimal. For example, 22 gives 0.22, which compares as 0.2.
                Assert.Equal(pesos[i] / 100f, (mundo.Veces("TESORO: " + tipos[i]) - antes[i]) / 2000f, 1);
            }
        }
    }
}

/*
 * Checks, after a short wait, that loading registered the mod's prefabs at fixed PrefabsDirectory
 * indices with their ShipItem types and settings. It also checks that the shared log holds the
 * load messages and no error line.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TesoroMod.Tests
{
    [Collection("mundo")]
    public class CargaTests
    {
        readonly MundoCargado mundo;
        public CargaTests(MundoCargado m) { mundo = m; }

        [Fact]
        public void ElCargadorArrancaElPluginYRegistraObjetosYMapas()
        {
            Jugador.Esperar(0.1f);
            GameObject[] d = PrefabsDirectory.instance.directory;
            Assert.IsType<BotellaItem>(d[24701].GetComponent<ShipItem>());
            Assert.Equal(0.12f, d[24701].GetComponent<ShipItem>().floaterHeight);
            Assert.Equal(0.35f, d[24701].GetComponent<ShipItem>().mass);
            Assert.Equal(0.5f, d[24701].GetComponent<ShipItem>().holdDistance);
            Assert.IsType<CofreItem>(d[24702].GetComponent<ShipItem>());
            // The chest prefab's private containedPrefab field, read through Harmony's Traverse,
            // must be the very prefab at index 33.
            Assert.Same(d[33], HarmonyLib.Traverse.Create(d[24702].GetComponent<CofreItem>()).Field("containedPrefab").GetValue());
            Assert.IsType<CofreGrandeItem>(d[24712].GetComponent<ShipItem>());
            foreach (int i in Enumerable.Range(24703, 9).Concat(new[] { 24713, 24714 }))
            {
                Assert.IsType<TesoroItem>(d[i].GetComponent<ShipItem>());
                Assert.Equal(i, d[i].GetComponent<SaveablePrefab>().prefabIndex);
            }
            // Indices 24720 through 24736 are 17 map prefabs, matching the count in the log line.
            for (int i = 24720; i <= 24736; i++) { Assert.NotNull(d[i].GetComponent<MapaTesoro>()); }
            Assert.Contains("MAPAS: 17 dibujos cargados", mundo.Registro);
            Assert.Contains("COFRE GRANDE: preparado", mundo.Registro);
            Assert.Contains("PELLANIA Treasure Hunt cargado", mundo.Registro);
            Assert.DoesNotContain("[Error", mundo.Registro);
        }
    }
}

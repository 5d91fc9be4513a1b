using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace TesoroMod.Tests
{
    /// <summary>
    /// El mundo del juego con el plug-in cargado por el cargador desde la carpeta de las pruebas,
    /// una vez por proceso (el plug-in se registra una sola vez); la consola queda grabada.
    /// </summary>
    public sealed class MundoCargado
    {
        public readonly StringWriter Consola = new StringWriter();

        public MundoCargado()
        {
            Console.SetOut(Consola);
            // Los ajustes parten de sus valores por defecto en cada corrida.
            string ajustes = Path.Combine("BepInEx", "config", Plugin.ID + ".cfg");
            if (File.Exists(ajustes)) { File.Delete(ajustes); }
            global::Mundo.Crear();
            Chainloader.CargarCarpeta(AppContext.BaseDirectory);
            // Sin naufragios por azar: las pruebas que los quieren los piden.
            Jugador.Ajustar("Shipwreck", "Chance", 0f);
        }

        public string Registro { get { return Consola.ToString(); } }
    }

    [CollectionDefinition("mundo")]
    public class ColeccionMundo : ICollectionFixture<MundoCargado> { }

    /// <summary>Lo que hace el jugador: fotogramas, moverse, mirar, el boton alt.</summary>
    public static class Jugador
    {
        public static Transform Camara { get { return Camera.main.transform; } }
        public static GoPointer Mano { get { return global::Mundo.Puntero; } }

        public static void Esperar(float segundos)
        {
            for (int i = 0; i < Mathf.RoundToInt(segundos / Time.deltaTime); i++) { Motor.Fotograma(); }
        }

        public static void Ir(Vector3 ojo)
        {
            global::Mundo.Jugador.position = ojo - (Camara.position - global::Mundo.Jugador.position);
            Motor.Fotograma();
        }

        public static void Mirar(Vector3 punto) { Camara.rotation = Quaternion.LookRotation(punto - Camara.position, Vector3.up); }

        public static void Alt(int fotogramas)
        {
            Mano.botonAlt = true;
            for (int i = 0; i < fotogramas; i++) { Motor.Fotograma(); }
            Mano.botonAlt = false;
            Motor.Fotograma();
        }

        public static Vector3 Isla(string nombre)
        {
            return UnityEngine.SceneManagement.SceneManager.GetSceneByName(nombre).GetRootGameObjects()[0].transform.position;
        }

        public static T[] Vivos<T>() where T : Component
        {
            return Resources.FindObjectsOfTypeAll<T>().Where(c => c.gameObject.activeInHierarchy && c.gameObject.scene.isLoaded).ToArray();
        }

        /// <summary>Como la orden buy del arranque: vendido (OnBuy) y a la mano.</summary>
        public static void Comprar(ShipItem s)
        {
            s.sold = true;
            s.OnBuy();
            s.UpdateLookText();
            Mano.PickUpItem(s);
            Motor.Fotograma();
        }

        public static void Ajustar<T>(string seccion, string clave, T valor)
        {
            Plugin.Instancia.Config.Bind(seccion, clave, valor, "").Value = valor;
        }

        /// <summary>Quita del mundo todo lo vendido (mapas, restos, tesoros) y vacia la mano.</summary>
        public static void Limpiar()
        {
            if (CrateInventoryUI.instance.currentCrate != null) { CrateInventoryUI.instance.Cerrar(); }
            Mano.DropItem();
            foreach (ShipItem s in Resources.FindObjectsOfTypeAll<ShipItem>().Where(x => x.sold && x.gameObject.scene.isLoaded))
            {
                UnityEngine.Object.Destroy(s.gameObject);
            }
            Motor.Fotograma();
        }

        /// <summary>Mar abierto, lejos de las islas, mirando al este.</summary>
        public static void AlMar()
        {
            Ir(new Vector3(0f, 1.7f, 0f));
            Mirar(new Vector3(100f, 1.7f, 0f));
        }

        public static int Veces(this MundoCargado m, string texto)
        {
            return m.Registro.Split('\n').Count(l => l.Contains(texto));
        }
    }
}

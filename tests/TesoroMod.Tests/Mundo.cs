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
            global::Mundo.Crear();
            Chainloader.CargarCarpeta(AppContext.BaseDirectory);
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
    }
}

// Stand-in for the Unity engine: scenes (UnityEngine.SceneManagement).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal sealed class Escena
    {
        internal static readonly List<Escena> todas = new List<Escena>();
        static Escena activa, permanente;
        internal readonly string nombre;
        internal readonly List<GameObject> raices = new List<GameObject>();

        internal Escena(string n) { nombre = n; todas.Add(this); }

        internal static Escena Activa() { return activa ?? (activa = new Escena("Untitled")); }
        internal static void Activar(Escena e) { activa = e; }
        internal static Escena Permanente() { return permanente ?? (permanente = new Escena("DontDestroyOnLoad")); }

        internal void Meter(GameObject raiz)
        {
            raiz.escena = this;
            if (!raices.Contains(raiz)) { raices.Add(raiz); }
            Motor.cambios++;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly Escena e;
        internal Scene(Escena escena) { e = escena; }

        public string name { get { return e?.nombre; } }
        public bool isLoaded { get { return e != null; } }
        public bool IsValid() { return e != null; }
        public GameObject[] GetRootGameObjects() { return e == null ? new GameObject[0] : e.raices.ToArray(); }
    }

    public static class SceneManager
    {
        public static Scene GetSceneByName(string name) { return new Scene(Escena.todas.FirstOrDefault(x => x.nombre == name)); }
        public static Scene CreateScene(string sceneName) { return new Scene(new Escena(sceneName)); }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid()) { return false; }
            Escena.Activar(scene.e);
            return true;
        }

        /// <summary>
        /// Unlike Unity, nothing checks that go is a root object or that the scene is valid; an
        /// invalid scene fails here with a null reference.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            go.escena?.raices.Remove(go);
            scene.e.Meter(go);
        }
    }
}

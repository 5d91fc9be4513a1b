// Stand-in for the Unity engine: asset bundles in the placeholder text form, Resources and keyboard input.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Un paquete de recursos en su forma de sustituto: un recurso por linea, "recurso" o
    /// "recurso/hijo"; las lineas con # son comentarios.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, List<string>> recursos = new Dictionary<string, List<string>>();
        readonly Dictionary<string, GameObject> cargados = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { return null; }
            string texto = File.ReadAllText(path);
            if (texto.IndexOf('\0') >= 0) { return null; }
            AssetBundle p = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string bruta in texto.Split('\n'))
            {
                string linea = bruta.Trim();
                if (linea.Length == 0 || linea.StartsWith("#")) { continue; }
                Match m = Regex.Match(linea, "^([A-Za-z0-9_]+)(?:/([A-Za-z0-9_]+))?$");
                if (!m.Success) { return null; }
                string recurso = m.Groups[1].Value;
                if (!p.recursos.ContainsKey(recurso)) { p.recursos[recurso] = new List<string>(); }
                if (m.Groups[2].Success) { p.recursos[recurso].Add(m.Groups[2].Value); }
            }
            return p.recursos.Count > 0 ? p : null;
        }

        // Cada recurso es un prefab con una malla de cubo leible, un MeshRenderer "Standard" y un
        // BoxCollider; con hijos, la malla y el renderer van solo en los hijos.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (typeof(T) != typeof(GameObject) || !recursos.TryGetValue(name, out List<string> hijos)) { return null; }
            if (!cargados.TryGetValue(name, out GameObject g))
            {
                g = Motor.CrearPrefab(name);
                g.AddComponent<BoxCollider>();
                if (hijos.Count == 0) { Pintar(g); }
                foreach (string h in hijos)
                {
                    GameObject hijo = Motor.CrearPrefab(h);
                    hijo.transform.Colgar(g.transform);
                    Pintar(hijo);
                }
                cargados[name] = g;
            }
            return g as T;
        }

        static void Pintar(GameObject g)
        {
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cubo(1f);
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        }
    }

    public static class Resources
    {
        /// <summary>Todo T vivo: tambien los inactivos y los prefabs.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Motor.componentes.OfType<T>().Concat(Motor.objetos.OfType<T>()).ToArray();
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> pulsadas = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> abajo = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return abajo.Contains(key); }

        /// <summary>El arranque pulsa una tecla: GetKeyDown la ve en el fotograma siguiente.</summary>
        public static void Pulsar(KeyCode key) { pulsadas.Add(key); }

        internal static void EmpezarFotograma()
        {
            abajo.UnionWith(pulsadas);
            pulsadas.Clear();
        }

        internal static void AcabarFotograma() { abajo.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace TesoroMod
{
    /// <summary>
    /// Mapa del tesoro: cada uno guarda a qué escondite apunta (MapaTesoro.Sitio, índice
    /// en Escondites.Lista).
    /// </summary>
    public class MapaTesoro : MonoBehaviour
    {
        /// <summary>
        /// Index into Escondites.Lista and into the drawing table. The field is public, so Unity
        /// serializes it and copies made with Instantiate carry it.
        /// </summary>
        public int Sitio;

        /// <summary>
        /// Health value used as a found flag. Encontrado accepts MarcaEncontrado - 1 or more, that
        /// is 7776 upward.
        /// </summary>
        public const float MarcaEncontrado = 7777f;

        private void Awake()
        {
            Todos.Add(this);
        }

        private void OnDestroy()
        {
            Todos.Remove(this);
        }

        /// <summary>Todos los mapas vivos.</summary>
        public static readonly HashSet<MapaTesoro> Todos = new HashSet<MapaTesoro>();

        public ShipItem Item
        {
            get { return GetComponent<ShipItem>(); }
        }

        /// <summary>
        /// Se marca en la vida del objeto (un float que el guardado conserva).
        /// </summary>
        public bool Encontrado
        {
            get
            {
                ShipItem item = Item;
                // Freshly registered maps get health 0, so they start as not found.
                return item != null && item.health >= MarcaEncontrado - 1f;
            }
        }
    }

    /// <summary>
    /// Mapas del tesoro: un prefab por escondite desde el índice Base, copiado del
    /// mapa viejo del juego (índice 139).
    /// </summary>
    public static class Mapas
    {
        public const int Base = 24720;
        public const int MapaViejo = 139;

        /// <summary>
        /// Drawing per spot, keyed by index in Escondites.Lista. A spot without a readable image
        /// has no key, so it gets no map prefab and is never chosen.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> texturas = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Reused by Activos: every caller gets this same list object, which the next call clears.
        /// </summary>
        private static readonly List<MapaTesoro> activos = new List<MapaTesoro>();
        private static GameObject almacen;
        private static bool registrado;

        public static void CargarTexturas(string carpeta, ManualLogSource log)
        {
            for (int i = 0; i < Escondites.Lista.Count; i++)
            {
                byte[] datos = null;

                // Incrustados en el ensamblado.
                string recurso = "TesoroMod.mapas." + Escondites.Lista[i].Clave + ".jpg";
                // An embedded resource wins over a loose file. The stream is read in a loop
                // because Read can return fewer bytes than requested.
                using (Stream s = typeof(Mapas).Assembly.GetManifestResourceStream(recurso))
                {
                    if (s != null)
                    {
                        datos = new byte[s.Length];
                        int leido = 0;
                        while (leido < datos.Length)
                        {
                            int n = s.Read(datos, leido, datos.Length - leido);
                            if (n <= 0)
                            {
                                break;
                            }

                            leido += n;
                        }
                    }
                }

                // Y si no está incrustado, un .jpg suelto en la carpeta.
                string suelto = Path.Combine(carpeta, Escondites.Lista[i].Clave + ".jpg");
                if (datos == null && File.Exists(suelto))
                {
                    datos = File.ReadAllBytes(suelto);
                }

                if (datos == null)
                {
                    log.LogWarning("MAPAS: falta el dibujo " + recurso);
                    continue;
                }

                // LoadImage replaces the 2x2 starting size with the image's real size. Mipmaps are
                // requested.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, true);
                if (!tex.LoadImage(datos))
                {
                    log.LogWarning("MAPAS: no se pudo leer " + recurso);
                    continue;
                }

                tex.name = "mapa tesoro " + Escondites.Lista[i].Clave;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.anisoLevel = 4;

                try
                {
                    // Compresses the texture in place, then uploads it without rebuilding mipmaps
                    // and marks it non-readable. A failure only logs a warning, and the
                    // uncompressed texture is kept.
                    tex.Compress(true);
                    tex.Apply(false, true);
                }
                catch (Exception e)
                {
                    log.LogWarning("MAPAS: no se pudo comprimir " + recurso + ": " + e.Message);
                }

                texturas[i] = tex;
            }

            log.LogInfo("MAPAS: " + texturas.Count + " dibujos cargados");
        }

        /// <summary>
        /// ¿Está cargado Scrambled Seas? Se mira una sola vez entre los plugins.
        /// </summary>
        public static bool ConScrambledSeas()
        {
            // Three-state cache: -1 means not checked yet, 0 absent, 1 present. A plugin counts if
            // its name contains "scrambled" in any letter case.
            if (scrambled < 0)
            {
                scrambled = 0;
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info != null && info.Metadata != null && info.Metadata.Name != null &&
                        info.Metadata.Name.ToLower().Contains("scrambled"))
                    {
                        scrambled = 1;
                        break;
                    }
                }
            }

            return scrambled == 1;
        }

        private static int scrambled = -1;

        public static void Registrar(PrefabsDirectory dir, ManualLogSource log)
        {
            if (registrado)
            {
                return;
            }

            // Sin el mapa viejo todavía no hay de dónde copiar.
            if (dir.directory.Length <= MapaViejo || dir.directory[MapaViejo] == null)
            {
                // Returns before registrado is set, so a later call retries once the old map
                // prefab exists.
                return;
            }

            // Set before the loop, so a second call does nothing even if some slots were rejected.
            // texturas must be loaded before this call, or no maps are made.
            registrado = true;

            // With 17 spots, the directory must reach 24720 + 17 = 24737 entries, and the last map
            // sits at 24736.
            int hueco = Base + Escondites.Lista.Count;
            if (dir.directory.Length < hueco)
            {
                GameObject[] crecido = new GameObject[hueco];
                dir.directory.CopyTo(crecido, 0);
                dir.directory = crecido;
            }

            almacen = new GameObject("PELLANIA Treasure Hunt mapas");
            // Inactive, persistent holder. Clones parented to it stay inactive in the hierarchy,
            // survive scene loads and serve only as templates.
            almacen.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(almacen);

            foreach (KeyValuePair<int, Texture2D> pareja in texturas)
            {
                int indice = Base + pareja.Key;

                if (dir.directory[indice] != null)
                {
                    log.LogError("MAPAS: la posicion " + indice + " ya esta ocupada");
                    continue;
                }

                GameObject p = UnityEngine.Object.Instantiate(dir.directory[MapaViejo], almacen.transform);
                p.name = "treasure map " + Escondites.Lista[pareja.Key].Clave;

                // El dibujo va en los renderers hijos que ya tienen textura.
                bool pintado = false;
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                {
                    // Skips the root's own renderer and any renderer without a textured material.
                    // Each kept renderer gets its own material copy, so the old map's shared
                    // material is untouched. A white tint leaves the drawing's colours unchanged.
                    if (r.gameObject == p || r.sharedMaterial == null || r.sharedMaterial.mainTexture == null)
                    {
                        continue;
                    }

                    Material m = new Material(r.sharedMaterial);
                    m.mainTexture = pareja.Value;
                    if (m.HasProperty("_Color"))
                    {
                        m.color = Color.white;
                    }

                    r.sharedMaterial = m;
                    pintado = true;
                }

                if (!pintado)
                {
                    log.LogWarning("MAPAS: no encuentro donde pintar el dibujo en " + p.name);
                }

                ShipItem item = p.GetComponent<ShipItem>();
                item.name = "treasure map";
                item.value = 60;
                item.amount = 0f;
                // Zero health keeps Encontrado false on every copy made from this template.
                item.health = 0f;

                SaveablePrefab save = p.GetComponent<SaveablePrefab>();
                if (save != null)
                {
                    // The save record points at the new slot rather than at the old map's index.
                    save.prefabIndex = indice;
                }

                MapaTesoro mt = p.AddComponent<MapaTesoro>();
                mt.Sitio = pareja.Key;

                dir.directory[indice] = p;
            }

            log.LogInfo("MAPAS: " + texturas.Count + " mapas del tesoro registrados desde " + Base);
        }

        /// <summary>
        /// Los mapas en escena, ya comprados y no encontrados, sin las plantillas del
        /// almacén.
        /// </summary>
        public static List<MapaTesoro> Activos()
        {
            activos.Clear();
            foreach (MapaTesoro m in MapaTesoro.Todos)
            {
                if (m == null || !m.gameObject.scene.IsValid() ||
                    (almacen != null && m.transform.IsChildOf(almacen.transform)))
                {
                    continue;
                }

                ShipItem item = m.Item;
                if (item != null && item.sold && !m.Encontrado)
                {
                    activos.Add(m);
                }
            }

            return activos;
        }

        /// <summary>Un escondite al que no apunte ya otro mapa (-1 si no queda ninguno).</summary>
        public static int ElegirSitio()
        {
            // Spots already targeted by a live, unfound map are excluded, so a new map never
            // repeats one of them.
            HashSet<int> ocupados = new HashSet<int>();
            foreach (MapaTesoro m in Activos())
            {
                ocupados.Add(m.Sitio);
            }

            List<int> libres = new List<int>();
            bool ss = ConScrambledSeas();
            foreach (int i in texturas.Keys)
            {
                if (ocupados.Contains(i))
                {
                    continue;
                }

                // Con Scrambled Seas no se usan los escondites de la laguna.
                if (ss && i < Escondites.Lista.Count && Escondites.Lista[i].Isla.ToLower().Contains("lagoon"))
                {
                    // When ConScrambledSeas reports the plugin, spots whose island name contains
                    // "lagoon" are skipped: fire_fish, kicia_bay and onna_isla_vacia.
                    continue;
                }

                libres.Add(i);
            }

            // Example: with drawings for all 17 spots, live maps on spots 3 and 5 and the plugin
            // absent, there are 15 candidates and one is picked uniformly. Range excludes its
            // upper bound. The method returns -1 when no candidate is left.
            return libres.Count == 0 ? -1 : libres[UnityEngine.Random.Range(0, libres.Count)];
        }
    }
}

/*
 * Builds the treasure prefabs from an asset bundle, registers them in the game's prefab directory
 * and rolls random loot as lists of prefab indices. Cargar loads and rescales each model and turns
 * it into a TesoroItem with a SaveablePrefab through Preparar, which also appends it to Lista.
 * Gems are recoloured clones of one model kept under a hidden, inactive holder, and are added to
 * Gemas as well. Registrar must run after Cargar, since it places exactly the entries of Lista.
 * Recortar trims a loot list to the number of slots available.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesoroMod
{
    /// <summary>
    /// Los tesoros del mod: doblones, lingotes, diamantes, la cruz, el cáliz y las gemas.
    /// </summary>
    public static class Tesoros
    {
        /// <summary>
        /// One registered treasure. Indice is both its directory slot and its SaveablePrefab index.
        /// </summary>
        public class Tipo
        {
            public int Indice;
            public string Nombre;
            public int Valor;
            public float Peso;
            public GameObject Prefab;
        }

        /// <summary>
        /// Every treasure made by Preparar, gems included.
        /// </summary>
        public static readonly List<Tipo> Lista = new List<Tipo>();
        /// <summary>
        /// The gem subset, drawn from with weights by GemaAlAzar.
        /// </summary>
        public static readonly List<Tipo> Gemas = new List<Tipo>();

        /// <summary>
        /// Null when its bundle asset was missing. BotinAlAzar, Lupa and GirarEnHueco all check for
        /// that.
        /// </summary>
        public static Tipo Doblon;
        public static Tipo Lingote;
        public static Tipo Diamante;
        public static Tipo Cruz;
        public static Tipo Caliz;
        private static GameObject almacen;

        public static void Cargar(AssetBundle paquete, ManualLogSource log)
        {
            // The last argument scales mesh and colliders. Doubloons and diamonds end up twice the
            // size they have in the bundle.
            Doblon = Crear(paquete, "moneda", 24703, "gold doubloon", 400, 0.03f, log, 2f);
            Lingote = Crear(paquete, "lingote", 24704, "gold ingot", 16000, 12f, log, 1f);
            Diamante = Crear(paquete, "diamante", 24705, "diamond", 16000, 0.1f, log, 2f);

            // Giro en el hueco y lupa.
            GirarEnHueco(Doblon, 90f);
            GirarEnHueco(Diamante, -25f);
            // LupaHueco sets the scale used while the item sits in a chest slot: 1.6 enlarges the
            // doubloon, 0.6 shrinks the ingot.
            Lupa(Doblon, 1.6f);
            Lupa(Lingote, 0.6f);
            Lupa(Diamante, 1.0f);

            Cruz = Crear(paquete, "cruz", 24713, "ceremonial cross", 18000, 1.2f, log, 1f);
            Caliz = Crear(paquete, "caliz", 24714, "silver chalice", 9000, 0.6f, log, 1f);
            Lupa(Cruz, 0.45f);
            Lupa(Caliz, 0.6f);

            // Las gemas son el mismo modelo con distinto color y valor.
            GameObject gemaBase = paquete.LoadAsset<GameObject>("gema");
            // Without the gem model, Cargar stops here. The other treasures stay, Gemas stays
            // empty, and loot simply has no gems.
            if (gemaBase == null)
            {
                log.LogError("Falta el prefab 'gema' en tesoro_bundle");
                return;
            }
            // Scales the bundle asset itself. Every gem below is cloned after this, so all of them
            // inherit the doubled size.
            Agrandar(gemaBase, 2.0f);

            // Plantillas escondidas de las gemas.
            almacen = new GameObject("PELLANIA Treasure Hunt plantillas");
            // Inactive and kept across scene loads, so the gem clones act only as templates.
            almacen.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(almacen);

            // Gems are added to Gemas in this order, which the weighted draw walks.
            CrearGema(gemaBase, 24706, "ruby", 3000, new Color32(200, 16, 46, 255), log);
            CrearGema(gemaBase, 24707, "citrine", 1170, new Color32(232, 130, 30, 255), log);
            CrearGema(gemaBase, 24708, "topaz", 1500, new Color32(242, 196, 15, 255), log);
            CrearGema(gemaBase, 24709, "emerald", 3340, new Color32(30, 155, 79, 255), log);
            CrearGema(gemaBase, 24710, "sapphire", 3000, new Color32(31, 79, 200, 255), log);
            CrearGema(gemaBase, 24711, "amethyst", 1840, new Color32(142, 63, 201, 255), log);
        }

        /// <summary>
        /// Botín al azar: dos o tres doblones, un lingote, de cuando en cuando la cruz,
        /// el cáliz o un diamante, y dos o tres gemas.
        /// </summary>
        public static List<int> BotinAlAzar()
        {
            List<int> botin = new List<int>();

            // Integer Random.Range excludes its upper bound, so the haul gets 2 or 3 doubloons.
            // The loop adds none if Doblon is null.
            for (int n = UnityEngine.Random.Range(2, 4); n > 0 && Doblon != null; n--)
            {
                botin.Add(Doblon.Indice);
            }

            if (Lingote != null)
            {
                botin.Add(Lingote.Indice);
            }

            // Three independent rolls: the cross and chalice at 5% each, the diamond at 50%. With
            // every prefab loaded, a haul holds 5 to 10 items.
            if (Cruz != null && UnityEngine.Random.value < 0.05f)
            {
                botin.Add(Cruz.Indice);
            }

            if (Caliz != null && UnityEngine.Random.value < 0.05f)
            {
                botin.Add(Caliz.Indice);
            }

            if (Diamante != null && UnityEngine.Random.value < 0.5f)
            {
                botin.Add(Diamante.Indice);
            }

            // Adds 2 or 3 gems, each drawn separately, so duplicates are possible.
            for (int n = UnityEngine.Random.Range(2, 4); n > 0 && Gemas.Count > 0; n--)
            {
                botin.Add(GemaAlAzar().Indice);
            }

            return botin;
        }

        private static Tipo GemaAlAzar()
        {
            // With all six gems loaded, the weights total 3 + 3 + 2.5 + 1.5 + 1.5 + 1 = 12.5.
            float total = 0f;
            foreach (Tipo g in Gemas)
            {
                total += PesoGema(g);
            }

            // Example: a roll of 0.5 gives 6.25. Walking Gemas in creation order, ruby leaves
            // 4.75, citrine 1.75 and topaz -1.25, so topaz is chosen.
            float tira = UnityEngine.Random.value * total;
            foreach (Tipo g in Gemas)
            {
                tira -= PesoGema(g);
                if (tira <= 0f)
                {
                    return g;
                }
            }

            // Reached only if float rounding leaves tira just above zero after the last gem.
            return Gemas[Gemas.Count - 1];
        }

        private static float PesoGema(Tipo g)
        {
            // Emerald falls to the default weight of 1 and is the rarest. Citrine and topaz are
            // each three times as likely.
            switch (g.Nombre)
            {
                case "citrine":
                case "topaz":
                    return 3f;
                case "amethyst":
                    return 2.5f;
                case "ruby":
                case "sapphire":
                    return 1.5f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Recorta el contenido a los huecos que caben; lo que sobra se pierde.
        /// </summary>
        public static int[] Recortar(int[] contenido, int huecos)
        {
            // Returns the same array when it fits. Otherwise it returns a copy of the first huecos
            // entries: 8 items into 6 slots keeps items 0 to 5.
            if (contenido.Length <= huecos)
            {
                return contenido;
            }

            int[] corto = new int[huecos];
            Array.Copy(contenido, corto, huecos);
            return corto;
        }

        private static void CrearGema(
            GameObject modelo,
            int indice,
            string nombre,
            int valor,
            Color color,
            ManualLogSource log)
        {
            GameObject p = UnityEngine.Object.Instantiate(modelo, almacen.transform);
            p.name = nombre;

            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }

                    // Each material slot gets its own copy, so gems never share a material. The
                    // original alpha is kept, and metallic is zeroed when the shader has that
                    // property.
                    Material m = new Material(mats[i]);
                    float alfa = m.HasProperty("_Color") ? m.color.a : 1f;
                    m.color = new Color(color.r, color.g, color.b, alfa);
                    if (m.HasProperty("_Metallic"))
                    {
                        m.SetFloat("_Metallic", 0f);
                    }

                    mats[i] = m;
                }

                r.sharedMaterials = mats;
            }

            // Every gem weighs 0.05 and uses the same slot tilt and magnification.
            Tipo t = Preparar(p, indice, nombre, valor, 0.05f);
            GirarEnHueco(t, -25f);
            Lupa(t, 1f);
            Gemas.Add(t);
        }

        private static Tipo Crear(
            AssetBundle paquete,
            string asset,
            int indice,
            string nombre,
            int valor,
            float peso,
            ManualLogSource log,
            float tamano)
        {
            // Works on the bundle asset directly, without cloning, so these changes land on the
            // prefab the directory will hold.
            GameObject prefab = paquete.LoadAsset<GameObject>(asset);
            if (prefab == null)
            {
                log.LogError("Falta el prefab '" + asset + "' en tesoro_bundle");
                return null;
            }

            Agrandar(prefab, tamano);

            Plugin.AjustarColores(prefab);
            return Preparar(prefab, indice, nombre, valor, peso);
        }

        private static Tipo Preparar(GameObject prefab, int indice, string nombre, int valor, float peso)
        {
            // The prefab becomes a TesoroItem, whose slot-magnification handling uses LupaHueco.
            // The values below fill its ShipItem fields.
            ShipItem s = prefab.AddComponent<TesoroItem>();

            s.holdDistance = 0.45f;
            s.holdHeight = -0.15f;
            s.furniturePlaceHeight = 0f;
            s.mass = peso;
            s.value = valor;
            s.name = nombre;
            s.category = TransactionCategory.Valuables;
            s.inventoryScale = 1f;

            // The SaveablePrefab index matches the directory slot that Registrar fills.
            SaveablePrefab save = prefab.AddComponent<SaveablePrefab>();
            save.prefabIndex = indice;

            Tipo t = new Tipo { Indice = indice, Nombre = nombre, Valor = valor, Peso = peso, Prefab = prefab };
            Lista.Add(t);
            return t;
        }

        /// <summary>Crece el modelo y sus colliders por el factor dado.</summary>
        private static void Agrandar(GameObject p, float f)
        {
            if (Mathf.Approximately(f, 1f))
            {
                return;
            }

            foreach (MeshFilter mf in p.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }

                // Vertices can only be read from readable meshes. The first unreadable mesh logs a
                // warning and ends the method, so the colliders keep their size while meshes
                // already handled stay scaled.
                if (!mf.sharedMesh.isReadable)
                {
                    Debug.LogWarning(
                        "PELLANIA Treasure Hunt: el modelo '" + p.name + "' no tiene Read/Write en Unity: no se puede agrandar");
                    return;
                }

                // Scales a copy rather than the shared mesh asset, then recalculates bounds so
                // they match the new size.
                Mesh m = UnityEngine.Object.Instantiate(mf.sharedMesh);
                Vector3[] vs = m.vertices;
                for (int i = 0; i < vs.Length; i++)
                {
                    vs[i] *= f;
                }

                m.vertices = vs;
                m.RecalculateBounds();
                mf.sharedMesh = m;
            }

            foreach (BoxCollider bc in p.GetComponentsInChildren<BoxCollider>(true))
            {
                bc.size = bc.size * f;
                bc.center = bc.center * f;
            }

            foreach (SphereCollider sc in p.GetComponentsInChildren<SphereCollider>(true))
            {
                sc.radius = sc.radius * f;
                sc.center = sc.center * f;
            }

            // Each mesh collider is pointed at the scaled mesh of the MeshFilter on its own
            // object. A collider without such a filter is left as it was.
            foreach (MeshCollider mc in p.GetComponentsInChildren<MeshCollider>(true))
            {
                MeshFilter mf = mc.GetComponent<MeshFilter>();
                if (mf != null)
                {
                    mc.sharedMesh = mf.sharedMesh;
                }
            }
        }

        private static void Lupa(Tipo t, float veces)
        {
            if (t == null)
            {
                return;
            }

            TesoroItem item = t.Prefab.GetComponent<TesoroItem>();
            if (item != null)
            {
                item.LupaHueco = veces;
            }
        }

        private static void GirarEnHueco(Tipo t, float grados)
        {
            if (t == null)
            {
                return;
            }

            ShipItem s = t.Prefab.GetComponent<ShipItem>();
            if (s != null)
            {
                // Tilt applied while the item sits in a slot: 90 for doubloons, -25 for diamonds
                // and gems.
                s.inventoryRotationX = grados;
            }
        }

        public static void Registrar(PrefabsDirectory dir)
        {
            // Grows the directory to the highest index plus one. For example, with the chalice
            // loaded that is 24714 + 1 = 24715 slots.
            int max = 0;
            foreach (Tipo t in Lista)
            {
                max = Mathf.Max(max, t.Indice);
            }

            if (dir.directory.Length <= max)
            {
                GameObject[] crecido = new GameObject[max + 1];
                dir.directory.CopyTo(crecido, 0);
                dir.directory = crecido;
            }

            foreach (Tipo t in Lista)
            {
                // A slot already holding this same prefab is rewritten, so calling Registrar again
                // changes nothing. A slot held by another object is left alone and logged.
                if (dir.directory[t.Indice] != null && dir.directory[t.Indice] != t.Prefab)
                {
                    Debug.LogError(
                        "PELLANIA Treasure Hunt: la posicion " + t.Indice + " ya esta ocupada por otro objeto");
                    continue;
                }

                dir.directory[t.Indice] = t.Prefab;
            }
        }
    }
}

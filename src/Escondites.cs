/*
 * Keeps a fixed table of hiding spots, each stored as an offset in the local space of a named
 * island object, and turns them into world positions on demand. Isla finds the island transform by
 * scanning all loaded Transforms; it caches hits and throttles retries after misses. Posicion
 * applies TransformPoint, so a spot follows the island's position, rotation and scale. Siluetas
 * uses both to raycast a top-down height image around each spot that resolves. It writes each
 * image as a text PGM file, then logs and shows a notification naming the spots drawn.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace TesoroMod
{
    /// <summary>
    /// Escondites fijos en el terreno del juego. La isla se busca por su nombre y los
    /// puntos son relativos a ella, así que siguen donde esté la isla.
    /// </summary>
    public static class Escondites
    {
        public class Sitio
        {
            public string Clave;
            public string Isla;
            public Vector3 Local;

            public Sitio(string c, string i, float x, float y, float z)
            {
                Clave = c;
                Isla = i;
                Local = new Vector3(x, y, z);
            }
        }

        /// <summary>
        /// A map's spot is its position in this list, and its prefab slot is Mapas.Base plus that
        /// position. Inserting or reordering entries therefore changes which spot existing map
        /// items point to. Two entries may share an island name.
        /// </summary>
        public static readonly List<Sitio> Lista = new List<Sitio>
        {
            new Sitio("aestra_abbey", "island 34 M monastery", 287.361f, 3.396f, 154.388f),
            new Sitio("eastwind", "island 19 M (Eastwind)", 160.285f, 8.283f, 162.461f),
            new Sitio("firefly_grotto", "island 33 M cave church", -589.949f, 9.225f, -1131.157f),
            new Sitio("happy_bay", "island 18 M (HappyBay)", -52.229f, 1.146f, 84.178f),
            new Sitio("dead_cove", "island 37 E (swamp)", -24.856f, 30.527f, -120.512f),
            new Sitio("sage_hills", "island 13 E (Sage Hills)", 302.851f, 21.292f, 282.703f),
            new Sitio("sanctuary", "island 10 E (sanctuary)", -100.626f, 3.916f, -53.563f),
            new Sitio("serpent_isle", "island 22 E (Serpent Isle)", 543.033f, -852.326f, 3.464f),
            new Sitio("turtle_island", "island 38 E (jungle)", 1.328f, 3.44f, -60.628f),
            new Sitio("fire_fish", "island 26 Lagoon Temple", -63.277f, 2.741f, 187.954f),
            new Sitio("kicia_bay", "island 26 lagoon parent terrain (-1)", 879.605f, 6.881f, -356.215f),
            new Sitio("onna_isla_vacia", "island 26 lagoon parent terrain (-1)", 608.394f, 29.985f, -1835.041f),
            new Sitio("perfil_faro", "island 20 A (Oasis)", 550.304f, 7.621f, -587.144f),
            new Sitio("alnilem", "island 2 A (AlNilem)", 240.762f, 4.24f, -266.006f),
            new Sitio("albacore_town", "island 4 A (fish island)", -101.875f, 10.357f, 148.909f),
            new Sitio("alchemists_island", "island 7 A (alchemist's island)", 203.421f, 8.919f, -100.505f),
            new Sitio("perfil_obelisco", "island 5 A (clear mind)", 33.847f, 2.185f, -206.654f)
        };

        /// <summary>
        /// Maps an island name to its found Transform. Misses are stored as null too.
        /// </summary>
        private static readonly Dictionary<string, Transform> cache = new Dictionary<string, Transform>();
        private static readonly Dictionary<string, float> proximaBusqueda =
            new Dictionary<string, float>();

        /// <summary>
        /// Busca la isla por su nombre, aunque esté desactivada, descartando lo que no
        /// está en una escena. Si no aparece no se vuelve a buscar hasta 15 s después.
        /// </summary>
        public static Transform Isla(string nombre)
        {
            Transform t;
            // A cached Transform whose object was destroyed compares equal to null under Unity's
            // operator, so that entry falls through to a fresh search.
            if (cache.TryGetValue(nombre, out t) && t != null)
            {
                return t;
            }

            float ahora;
            if (proximaBusqueda.TryGetValue(nombre, out ahora) && Time.time < ahora)
            {
                return null;
            }

            // Throttles misses. A failed search at Time.time 100 makes every call return null
            // until 115, while a later hit is served from the cache.
            proximaBusqueda[nombre] = Time.time + 15f;

            t = null;
            // Scans every loaded Transform, inactive ones included. scene.IsValid drops prefabs
            // and other assets that are not placed in a scene, and the first name match wins.
            foreach (Transform x in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (x.name == nombre && x.gameObject.scene.IsValid())
                {
                    t = x;
                    break;
                }
            }

            cache[nombre] = t;
            return t;
        }

        /// <summary>
        /// El sitio ahora mismo (null si su isla no está en escena).
        /// </summary>
        public static Vector3? Posicion(Sitio s)
        {
            Transform isla = Isla(s.Isla);
            if (isla == null)
            {
                return null;
            }

            return isla.TransformPoint(s.Local);
        }

        /// <summary>
        /// Siluetas del terreno alrededor de cada escondite cercano (.pgm de 480x480,
        /// 5 m/píxel).
        /// </summary>
        public static void Siluetas(string carpeta, ManualLogSource log)
        {
            Directory.CreateDirectory(carpeta);
            if (Camera.main == null)
            {
                return;
            }

            const int PX = 480;
            int n = 0;

            foreach (Sitio s in Lista)
            {
                Vector3? pos = Posicion(s);
                if (pos == null)
                {
                    continue;
                }

                Vector3 d = pos.Value;
                Transform isla = Isla(s.Isla);
                // Reuses the island Posicion just cached. A spot is skipped if its island sits
                // more than 3 units above or below zero; the same test chooses the names listed at
                // the end.
                if (Mathf.Abs(isla.position.y) > 3f)
                {
                    continue;
                }

                StringBuilder pgm = new StringBuilder();
                // Plain-text PGM header: the magic P2, then width and height, then 255 as the
                // largest grey value. Each image row follows on its own line.
                pgm.Append("P2\n").Append(PX).Append(' ').Append(PX).Append("\n255\n");
                int tierra = 0;
                for (int j = 0; j < PX; j++)
                {
                    // Rows run north to south and columns west to east across 480 x 5 = 2400 world
                    // units centred on the spot. Row 0 lies at z = spot z + 1200, and column 0 at
                    // x = spot x - 1200.
                    float z = d.z + 1200f - j * 5f;
                    for (int i = 0; i < PX; i++)
                    {
                        float x = d.x - 1200f + i * 5f;
                        RaycastHit hit;
                        int v = 0;
                        // Casts straight down from y = 400 for 800 units, down to y = -400,
                        // ignoring triggers. Only hits above 0.3 count as land; everything else
                        // stays black (0).
                        if (Physics.Raycast(new Vector3(x, 400f, z), Vector3.down, out hit, 800f,
                                Physics.AllLayers, QueryTriggerInteraction.Ignore)
                            && hit.point.y > 0.3f)
                        {
                            // Height maps to grey as 60 plus 2 per unit. A hit at y = 20 gives
                            // 100, and anything from about y = 97.5 upward saturates at 255.
                            v = Mathf.Clamp(60 + (int)(hit.point.y * 2f), 60, 255);
                            tierra++;
                        }

                        pgm.Append(v).Append(' ');
                    }

                    pgm.Append('\n');
                }

                File.WriteAllText(Path.Combine(carpeta, s.Clave + "_cerca.pgm"), pgm.ToString());
                n++;
                log.LogInfo("SILUETA: " + s.Clave + " tierra=" + tierra + " centro=" + d +
                            " giroIsla=" + isla.eulerAngles + " escalaIsla=" + isla.lossyScale);
            }

            log.LogInfo("SILUETA: fin (" + n + " escondites cerca)");
            // Rebuilds the list of drawn spots for the on-screen notification, using the same two
            // tests as the loop above.
            string quien = "";
            foreach (Sitio s in Lista)
            {
                if (Posicion(s).HasValue && Mathf.Abs(Isla(s.Isla).position.y) <= 3f)
                {
                    quien += "\n" + s.Clave;
                }
            }

            NotificationUi.instance?.ShowNotification("siluetas: " + n + quien);
        }
    }
}

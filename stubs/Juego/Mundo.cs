// Stand-in for the game's world: the main scene with the player, the interface and the catalogue, and the islands.
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// El mundo del juego, hecho con una llamada: la escena principal (jugador, sol, avisos,
/// ventana de cajas y catalogo) y una escena por isla, al nivel del mar y muy separadas.
/// </summary>
public static class Mundo
{
    public static readonly string[] Islas =
    {
        "island 34 M monastery", "island 19 M (Eastwind)", "island 33 M cave church", "island 18 M (HappyBay)",
        "island 37 E (swamp)", "island 13 E (Sage Hills)", "island 10 E (sanctuary)", "island 22 E (Serpent Isle)",
        "island 38 E (jungle)", "island 26 Lagoon Temple", "island 26 lagoon parent terrain (-1)", "island 20 A (Oasis)",
        "island 2 A (AlNilem)", "island 4 A (fish island)", "island 7 A (alchemist's island)", "island 5 A (clear mind)"
    };

    public static GoPointer Puntero { get; private set; }
    public static Transform Jugador { get; private set; }
    public static Light Sol { get; private set; }

    public static void Crear()
    {
        SceneManager.SetActiveScene(SceneManager.CreateScene("main"));

        // Cada isla, raiz de su escena; su terreno cubre todos los escondites (de -650 a 950 en x,
        // de -1900 a 350 en z, con la cima a 1 m).
        for (int i = 0; i < Islas.Length; i++)
        {
            GameObject isla = new GameObject(Islas[i]);
            SceneManager.MoveGameObjectToScene(isla, SceneManager.CreateScene(Islas[i]));
            isla.transform.position = new Vector3((i % 4 + 1) * 10000f, 0f, (i / 4 + 1) * 10000f);
            GameObject terreno = new GameObject("terrain");
            terreno.transform.parent = isla.transform;
            terreno.transform.localPosition = Vector3.zero;
            BoxCollider caja = terreno.AddComponent<BoxCollider>();
            caja.center = new Vector3(150f, -449.5f, -775f);
            caja.size = new Vector3(1600f, 901f, 2250f);
        }

        GameObject jugador = new GameObject("OVRPlayerController");
        BoxCollider cuerpo = jugador.AddComponent<BoxCollider>();
        cuerpo.center = new Vector3(0f, 0.9f, 0f);
        cuerpo.size = new Vector3(0.6f, 1.8f, 0.6f);
        GameObject ojo = new GameObject("Main Camera");
        ojo.transform.parent = jugador.transform;
        ojo.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        ojo.AddComponent<Camera>();
        Puntero = ojo.AddComponent<GoPointer>();
        Jugador = jugador.transform;

        GameObject luz = new GameObject("Directional Light");
        luz.transform.rotation = Quaternion.Euler(50f, 330f, 0f);
        Sol = luz.AddComponent<Light>();
        RenderSettings.sun = Sol;

        new GameObject("NotificationUi").AddComponent<NotificationUi>();
        CrateInventoryUI ui = new GameObject("CrateInventoryUI").AddComponent<CrateInventoryUI>();
        PrefabsDirectory dir = new GameObject("PrefabsDirectory").AddComponent<PrefabsDirectory>();
        dir.directory = Catalogo(ui);
        GameState.playing = true;
    }

    static GameObject[] Catalogo(CrateInventoryUI ui)
    {
        GameObject[] d = new GameObject[235];
        ShipItem vacia = Poner(d, 59, "empty bottle", 0.3f, 8, typeof(ShipItem), true);
        vacia.floaterHeight = 0.12f;
        vacia.mass = 0.35f;
        Poner(d, 115, "scroll", 0.3f, 5, typeof(ShipItem), true);
        Poner(d, 100, "driftwood", 1f, 1, typeof(ShipItem), true);
        Varios(d, new[] { 10, 11, 13 }, new[] { "water barrel", "rum barrel", "wine barrel" }, 0.8f, false);
        Varios(d, new[] { 31, 32, 33, 34, 35, 36, 37, 38 }, new[] { "herring", "cod", "salmon", "tuna", "trout", "eel", "sardine", "mackerel" }, 0.4f, false);
        Varios(d, new[] { 39, 41, 54, 154 }, new[] { "salted pork", "beef", "mutton", "sausages" }, 0.4f, false);
        Varios(d, new[] { 150, 151, 152, 153 }, new[] { "potatoes", "onions", "carrots", "cabbage" }, 0.4f, false);
        Varios(d, new[] { 42, 44, 49, 147, 149 }, new[] { "apples", "oranges", "bananas", "dates", "lemons" }, 0.4f, false);
        Varios(d, new[] { 5, 12, 24, 28, 30, 202, 207, 210, 211, 219, 222, 230, 232, 234 },
            new[] { "pepper", "beer", "cinnamon", "silk", "perfume", "cheese", "tobacco", "pipes", "gunpowder", "wool", "leather", "jewels", "spirits", "nutmeg" }, 0.5f, true);

        // El mapa viejo: el dibujo va en un hijo con textura.
        Poner(d, 139, "old map", 0.3f, 40, typeof(ShipItem), false);
        GameObject papel = Motor.CrearPrefab("paper");
        papel.transform.parent = d[139].transform;
        // Mesh.Cubo belongs to this stub's Mesh: Unity's Mesh has no such factory for a cube of a
        // given side.
        papel.AddComponent<MeshFilter>().sharedMesh = Mesh.Cubo(0.3f);
        papel.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(64, 64) };

        // Las cajas, de distinto tamano; la ventana de cajas conoce sus mallas.
        int[] cajas = { 1, 22, 226 };
        string[] nombres = { "crate", "gold crate", "silver crate" };
        float[] lados = { 0.5f, 0.8f, 0.7f };
        ui.containerMeshes = new Mesh[cajas.Length];
        for (int i = 0; i < cajas.Length; i++)
        {
            ShipItem c = Poner(d, cajas[i], nombres[i], lados[i], 30, typeof(ShipItemCrate), true);
            c.gameObject.AddComponent<CrateInventory>();
            ui.containerMeshes[i] = c.GetComponent<MeshFilter>().sharedMesh;
        }
        return d;
    }

    static void Varios(GameObject[] d, int[] indices, string[] nombres, float lado, bool mercancia)
    {
        for (int i = 0; i < indices.Length; i++)
        {
            ShipItem s = Poner(d, indices[i], nombres[i], lado, 20, typeof(ShipItem), true);
            if (mercancia) { s.gameObject.AddComponent<Good>(); }
        }
    }

    // Un prefab del catalogo: su ShipItem, su SaveablePrefab con el indice y un BoxCollider.
    static ShipItem Poner(GameObject[] d, int indice, string nombre, float lado, int valor, System.Type tipo, bool conMalla)
    {
        GameObject g = Motor.CrearPrefab(nombre);
        ShipItem s = (ShipItem)g.AddComponent(tipo);
        s.name = nombre;
        s.value = valor;
        s.mass = 1f;
        g.AddComponent<SaveablePrefab>().prefabIndex = indice;
        g.AddComponent<BoxCollider>().size = Vector3.one * lado;
        if (conMalla)
        {
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cubo(lado);
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        }
        d[indice] = g;
        return s;
    }
}

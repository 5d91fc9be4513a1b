/*
 * Loads an asset bundle holding a message bottle and two treasure chests, turns them into game
 * items and writes them into the game's prefab directory, either straight from Awake or from a
 * Harmony prefix on PrefabsDirectory.Start. Once that registration sets a static flag, a coroutine
 * hangs a shop stand for the bottle under a configured scene root. Opening a bottle destroys it
 * and puts a map scroll chosen by Mapas in the player's hand, with a sound read from a WAV file.
 * Update adds a glow to new bottles once a second, keeps the stand at its configured pose and, on
 * a key, records the point being looked at.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TesoroMod
{
    [BepInPlugin(ID, "Message in a Bottle", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the base Harmony ID; Awake adds suffixes so that each patch class gets
        /// its own Harmony instance.
        /// </summary>
        public const string ID = "selvavel.treasurehunt";
        /// <summary>
        /// Slots in PrefabsDirectory.directory, also used as SaveablePrefab indices. Insertar grows
        /// the array to the largest of these three plus one, that is 24713.
        /// </summary>
        public const int IndiceBotella = 24701;
        public const int IndicePergamino = 115;
        public const int IndiceCofre = 24702;
        public const int IndiceCofreGrande = 24712;
        /// <summary>
        /// Directory slot whose prefab Insertar stores in the chest's private containedPrefab
        /// field.
        /// </summary>
        public const int IndiceRellenoCofre = 33;
        /// <summary>
        /// Directory slot of the existing item whose buoyancy fields CopiarFlotacion copies onto
        /// the bottle.
        /// </summary>
        public const int IndiceBotellaVacia = 59;
        public static Plugin Instancia;
        public static GameObject PrefabBotella;
        public static GameObject PrefabCofre;
        public static GameObject PrefabCofreGrande;
        /// <summary>
        /// PrecioCofre is the value given to the small chest in CargarPaquete. The great chest gets
        /// its value set directly in PrepararCofreGrande.
        /// </summary>
        public int PrecioCofreGrande { get { return 18350; } }
        public int PrecioCofre { get { return 1000; } }
        private const int PrecioBotella = 50;
        private ConfigEntry<int> columnasCofre;
        private ConfigEntry<int> filasCofre;
        /// <summary>
        /// Falls back to 4 columns and 2 rows while the config entries are still unbound, that is,
        /// before Awake. The 1-6 and 1-5 ranges appear only in the descriptions and are not
        /// enforced here.
        /// </summary>
        public int ColumnasCofre { get { return columnasCofre == null ? 4 : columnasCofre.Value; } }
        public int FilasCofre { get { return filasCofre == null ? 2 : filasCofre.Value; } }
        /// <summary>
        /// Static so that it survives across calls from Awake and from the PrefabsDirectory.Start
        /// prefix. It is set only after the bottle takes its slot, and PonerEnTienda waits on it.
        /// </summary>
        private static bool registrado;
        /// <summary>
        /// The shop stand object. While it exists, Update reapplies the Shop position and rotation
        /// config to it every frame.
        /// </summary>
        private GameObject puesto;
        private ConfigEntry<string> tiendaEscena;
        private ConfigEntry<string> tiendaRaiz;
        private ConfigEntry<float> tiendaX, tiendaY, tiendaZ, tiendaGiro, tiendaInclinacion;
        private ConfigEntry<KeyCode> teclaLocalizar;

        void Awake()
        {
            Instancia = this;
            columnasCofre = Config.Bind("Treasure", "ChestColumns", 4,
                "Storage slots of the treasure chest: columns (1-6)");
            filasCofre = Config.Bind("Treasure", "ChestRows", 2,
                "Storage slots of the treasure chest: rows (1-5)");
            tiendaEscena = Config.Bind("Shop", "Scene", "island 18 M (HappyBay)",
                "Scene where the message in a bottle is sold");
            tiendaRaiz = Config.Bind("Shop", "Root", "island 18 M (HappyBay)",
                "Root object of that scene that the bottle stand hangs from");
            tiendaX = Config.Bind("Shop", "X", 0f, "Position of the bottle stand relative to the root: X");
            tiendaY = Config.Bind("Shop", "Y", 2f, "Position of the bottle stand relative to the root: Y");
            tiendaZ = Config.Bind("Shop", "Z", 0f, "Position of the bottle stand relative to the root: Z");
            tiendaGiro = Config.Bind("Shop", "Yaw", 0f, "Turn of the bottle stand around the vertical (degrees)");
            tiendaInclinacion = Config.Bind("Shop", "Tilt", 0f, "Tilt of the bottle stand (degrees)");
            teclaLocalizar = Config.Bind("Treasure", "LocateKey", KeyCode.None,
                "Key that marks the point you look at as a hiding place (None: off)");
            // The coroutine's first step only checks registrado and waits, so starting it before
            // the bundle loads is harmless.
            StartCoroutine(PonerEnTienda());
            CargarPaquete();
            // Naufragio gets the same config file and logger, and lives on this plugin's
            // GameObject.
            gameObject.AddComponent<Naufragio>().Configurar(Config, Logger);
            sonidoRotura = CargarWav(Path.Combine(Path.GetDirectoryName(Info.Location), "botella_rota.wav"));
            // CreateClassProcessor patches only the one class given. Each patch therefore has its
            // own Harmony ID, which lets one be unpatched without touching the others.
            new Harmony(ID).CreateClassProcessor(typeof(ParcheDirectorio)).Patch();
            new Harmony(ID + ".huecos").CreateClassProcessor(typeof(ParcheHuecosCofre)).Patch();
            new Harmony(ID + ".lupa").CreateClassProcessor(typeof(ParcheLupaHueco)).Patch();
            new Harmony(ID + ".lupa2").CreateClassProcessor(typeof(ParcheLupaGuardar)).Patch();

            // Covers the case where the directory's Start has already run before this plugin woke,
            // so the prefix never fires. The entries are inserted now and the directory's private
            // PopulateShipItems is invoked again through reflection.
            if (PrefabsDirectory.instance != null && PrefabBotella != null)
            {
                Insertar(PrefabsDirectory.instance);
                AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems")
                    .Invoke(PrefabsDirectory.instance, null);
            }
            Logger.LogInfo("PELLANIA Treasure Hunt cargado");
        }

        /// <summary>
        /// Each failure returns early, and later steps depend on earlier ones. Without the bottle
        /// nothing else loads. Without the small chest, the treasures, map textures and great chest
        /// are skipped. A failure in the great chest alone is caught and leaves PrefabCofreGrande
        /// null, so Insertar then skips that slot.
        /// </summary>
        void CargarPaquete()
        {
            string ruta = Path.Combine(Path.GetDirectoryName(Info.Location), "tesoro_bundle");
            if (!File.Exists(ruta)) { Logger.LogError("No encuentro tesoro_bundle en " + ruta); return; }
            AssetBundle paquete = AssetBundle.LoadFromFile(ruta);
            if (paquete == null) { Logger.LogError("No he podido abrir tesoro_bundle"); return; }
            PrefabBotella = paquete.LoadAsset<GameObject>("botella");
            if (PrefabBotella == null) { Logger.LogError("Falta el prefab 'botella' en tesoro_bundle"); return; }

            AjustarColores(PrefabBotella);
            BotellaItem botella = PrefabBotella.AddComponent<BotellaItem>();
            botella.holdDistance = 0.5f;
            botella.holdHeight = -0.2f;
            botella.furniturePlaceHeight = 0.02f;
            botella.mass = 0.6f;
            botella.value = PrecioBotella;
            botella.name = "message in a bottle";
            botella.category = TransactionCategory.TOWN;
            botella.inventoryScale = 1f;
            botella.floaterHeight = 0.3f;
            // The saveable index matches the directory slot Insertar uses, so saved copies resolve
            // back to this prefab.
            PrefabBotella.AddComponent<SaveablePrefab>().prefabIndex = IndiceBotella;

            PrefabCofre = paquete.LoadAsset<GameObject>("cofre");
            if (PrefabCofre == null) { Logger.LogError("Falta el prefab 'cofre' en tesoro_bundle"); return; }
            AjustarColores(PrefabCofre);
            CofreItem cofre = PrefabCofre.AddComponent<CofreItem>();
            cofre.holdDistance = 1f;
            cofre.holdHeight = -0.35f;
            cofre.furniturePlaceHeight = 0f;
            cofre.mass = 15f;
            cofre.amount = 0f;
            cofre.value = PrecioCofre;
            cofre.name = "treasure chest";
            cofre.category = TransactionCategory.TOWN;
            cofre.inventoryScale = 0.4f;
            cofre.big = true;
            PrefabCofre.AddComponent<SaveablePrefab>().prefabIndex = IndiceCofre;

            Tesoros.Cargar(paquete, Logger);
            // Map textures are read from a "mapas" folder next to the plugin DLL.
            Mapas.CargarTexturas(Path.Combine(Path.GetDirectoryName(Info.Location), "mapas"), Logger);
            try { PrepararCofreGrande(paquete); }
            catch (System.Exception e) { Logger.LogError("COFRE GRANDE: no se ha podido preparar: " + e); PrefabCofreGrande = null; }

        }

        /// <summary>
        /// Turns the "cofre_grande" bundle asset into a saveable item. When the root has no
        /// Renderer of its own, one is put on the root before the item component is added.
        /// </summary>
        void PrepararCofreGrande(AssetBundle paquete)
        {
            PrefabCofreGrande = paquete.LoadAsset<GameObject>("cofre_grande");
            if (PrefabCofreGrande == null) { Logger.LogError("Falta el prefab 'cofre_grande' en tesoro_bundle"); return; }
            AjustarColores(PrefabCofreGrande);
            if (PrefabCofreGrande.GetComponent<Renderer>() == null)
            {
                Transform cuerpo = PrefabCofreGrande.transform.Find("cuerpo");
                MeshFilter mallaCuerpo = cuerpo != null ? cuerpo.GetComponent<MeshFilter>() : null;
                MeshRenderer dibujoCuerpo = cuerpo != null ? cuerpo.GetComponent<MeshRenderer>() : null;
                // The body's mesh can only move to the root without visibly shifting if the body
                // has an identity local transform. The tolerances are about 0.001 units in
                // position and scale (squared below 1e-6) and 0.01 degrees in rotation.
                bool enOrigen = cuerpo != null && cuerpo.localPosition.sqrMagnitude < 0.000001f
                    && Quaternion.Angle(cuerpo.localRotation, Quaternion.identity) < 0.01f
                    && (cuerpo.localScale - Vector3.one).sqrMagnitude < 0.000001f;
                if (mallaCuerpo != null && dibujoCuerpo != null && enOrigen)
                {
                    PrefabCofreGrande.AddComponent<MeshFilter>().sharedMesh = mallaCuerpo.sharedMesh;
                    PrefabCofreGrande.AddComponent<MeshRenderer>().sharedMaterials = dibujoCuerpo.sharedMaterials;
                    // The child's renderer is turned off so the mesh, now drawn by the root, is
                    // not drawn twice.
                    dibujoCuerpo.enabled = false;
                }
                else { Logger.LogWarning("COFRE GRANDE: el cuerpo no esta en (0,0,0); uso un renderer vacio"); PrefabCofreGrande.AddComponent<MeshRenderer>(); }
            }
            CofreGrandeItem cg = PrefabCofreGrande.AddComponent<CofreGrandeItem>();
            cg.holdDistance = 1.4f;
            cg.holdHeight = -0.45f;
            cg.furniturePlaceHeight = 0f;
            cg.mass = 40f;
            cg.value = 36700;
            cg.name = "great treasure chest";
            cg.category = TransactionCategory.TOWN;
            cg.inventoryScale = 0.25f;
            cg.big = true;
            PrefabCofreGrande.AddComponent<SaveablePrefab>().prefabIndex = IndiceCofreGrande;
            Logger.LogInfo("COFRE GRANDE: preparado");
        }

        /// <summary>
        /// Changes the shared materials themselves, so every object using them sees the change. The
        /// HashSet makes sure a material shared by several renderers or slots is converted only
        /// once. Converting twice would brighten it again, for example 0.5 linear becomes about
        /// 0.735 and then about 0.87.
        /// </summary>
        public static void AjustarColores(GameObject go)
        {
            HashSet<Material> vistos = new HashSet<Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // HashSet.Add returns false for a material already seen, which skips both null
                    // slots and repeats.
                    if (m == null || !vistos.Add(m)) { continue; }
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.color;
                        m.color = new Color(Mathf.LinearToGammaSpace(c.r), Mathf.LinearToGammaSpace(c.g),
                            Mathf.LinearToGammaSpace(c.b), c.a);
                    }
                    if (m.HasProperty("_Metallic")) { m.SetFloat("_Metallic", 0f); }
                }
            }
        }

        /// <summary>
        /// Runs at most once per session because of registrado. If the bottle's slot is taken by
        /// another object, it returns before setting the flag, so nothing is registered and the
        /// shop coroutine keeps waiting.
        /// </summary>
        static void Insertar(PrefabsDirectory dir)
        {
            if (PrefabBotella == null || registrado) { return; }
            if (IndiceBotella < dir.directory.Length && dir.directory[IndiceBotella] != null
                && dir.directory[IndiceBotella] != PrefabBotella)
            {
                UnityEngine.Debug.LogError("PELLANIA Treasure Hunt: la posicion " + IndiceBotella + " ya esta ocupada por otro objeto");
                return;
            }
            // A single resize to 24713 covers all three slots. This is why the great chest's slot
            // can be indexed below without its own length check.
            int necesario = Mathf.Max(IndiceBotella, Mathf.Max(IndiceCofre, IndiceCofreGrande)) + 1;
            if (dir.directory.Length < necesario)
            {
                GameObject[] ampliado = new GameObject[necesario];
                dir.directory.CopyTo(ampliado, 0);
                dir.directory = ampliado;
            }
            dir.directory[IndiceBotella] = PrefabBotella;
            registrado = true;
            // The bottle's buoyancy is copied now, after the directory is known to reach the
            // reference item's slot.
            CopiarFlotacion(dir);


            if (PrefabCofre != null)
            {
                if (IndiceCofre >= dir.directory.Length)
                {
                    GameObject[] mas = new GameObject[IndiceCofre + 1];
                    dir.directory.CopyTo(mas, 0);
                    dir.directory = mas;
                }
                // A chest slot held by a different object is only logged. Unlike the bottle case,
                // registration still goes on for the great chest, treasures and maps.
                if (dir.directory[IndiceCofre] != null && dir.directory[IndiceCofre] != PrefabCofre)
                { UnityEngine.Debug.LogError("PELLANIA Treasure Hunt: la posicion " + IndiceCofre + " ya esta ocupada por otro objeto"); }
                else
                {
                    dir.directory[IndiceCofre] = PrefabCofre;
                    // containedPrefab is a private field on ShipItemCrate, so it is set by
                    // reflection. It is given whatever the directory holds at IndiceRellenoCofre,
                    // which may be null.
                    AccessTools.Field(typeof(ShipItemCrate), "containedPrefab")
                        .SetValue(PrefabCofre.GetComponent<CofreItem>(),
                            dir.directory[IndiceRellenoCofre]);
                }
            }
            if (PrefabCofreGrande != null)
            {
                if (dir.directory[IndiceCofreGrande] != null && dir.directory[IndiceCofreGrande] != PrefabCofreGrande)
                { UnityEngine.Debug.LogError("PELLANIA Treasure Hunt: la posicion " + IndiceCofreGrande + " ya esta ocupada por otro objeto"); }
                else { dir.directory[IndiceCofreGrande] = PrefabCofreGrande; }
            }

            Tesoros.Registrar(dir);
            Mapas.Registrar(dir, Instancia != null ? Instancia.Logger : null);
        }

        /// <summary>
        /// Walks ShipItem and its base classes up to MonoBehaviour. DeclaredOnly means each level
        /// lists only its own fields, so no field is copied twice. The walk starts at ShipItem
        /// rather than the bottle's runtime type, so fields declared on BotellaItem are not
        /// touched.
        /// </summary>
        static void CopiarFlotacion(PrefabsDirectory dir)
        {
            if (dir.directory.Length <= IndiceBotellaVacia || dir.directory[IndiceBotellaVacia] == null) { return; }
            ShipItem vacia = dir.directory[IndiceBotellaVacia].GetComponent<ShipItem>();
            ShipItem nueva = PrefabBotella.GetComponent<ShipItem>();
            if (vacia == null || nueva == null) { return; }
            System.Type tipo = typeof(ShipItem);
            while (tipo != null && tipo != typeof(MonoBehaviour))
            {
                foreach (System.Reflection.FieldInfo f in tipo.GetFields(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    string n = f.Name.ToLower();
                    // Only fields whose lowercased name contains float, buoy, drag or water, or is
                    // exactly "mass", are copied. A field named mass in this hierarchy would
                    // therefore replace the value CargarPaquete set on it.
                    if (!(n.Contains("float") || n.Contains("buoy") || n.Contains("drag") || n.Contains("water") || n == "mass")) { continue; }
                    if (f.FieldType != typeof(float) && f.FieldType != typeof(bool) && f.FieldType != typeof(int)) { continue; }
                    object antes = f.GetValue(nueva);
                    object despues = f.GetValue(vacia);
                    f.SetValue(nueva, despues);
                    UnityEngine.Debug.Log("PELLANIA Treasure Hunt: flotacion " + tipo.Name + "." + f.Name + " = " + despues + " (antes " + antes + ")");
                }
                tipo = tipo.BaseType;
            }
        }

        /// <summary>
        /// Polls once a second until registration is done, then gives the configured scene up to 30
        /// one-second tries to load and expose a root object with the configured name.
        /// </summary>
        IEnumerator PonerEnTienda()
        {
            while (!registrado) { yield return new WaitForSeconds(1f); }
            GameObject raiz = null;
            for (int intento = 0; intento < 30 && raiz == null; intento++)
            {
                var escena = UnityEngine.SceneManagement.SceneManager.GetSceneByName(tiendaEscena.Value);
                if (escena.isLoaded)
                {
                    foreach (GameObject g in escena.GetRootGameObjects())
                    { if (g.name == tiendaRaiz.Value) { raiz = g; break; } }
                }
                if (raiz == null) { yield return new WaitForSeconds(1f); }
            }
            if (raiz == null) { Logger.LogError("TIENDA: no encuentro " + tiendaRaiz.Value); yield break; }
            // A child already named "botella spawner" means a stand exists under this root, so no
            // second one is made.
            if (raiz.transform.Find("botella spawner") != null) { yield break; }

            puesto = new GameObject("botella spawner");
            puesto.transform.parent = raiz.transform;
            puesto.transform.localPosition = new Vector3(tiendaX.Value, tiendaY.Value, tiendaZ.Value);
            puesto.transform.localRotation = Quaternion.Euler(tiendaInclinacion.Value, tiendaGiro.Value, 0);
            // The stand shows the first mesh found on the bottle prefab. Its MeshRenderer is added
            // with no materials assigned.
            puesto.AddComponent<MeshFilter>().sharedMesh =
                PrefabBotella.GetComponentInChildren<MeshFilter>().sharedMesh;
            puesto.AddComponent<MeshRenderer>();
            ShopItemSpawner tienda = puesto.AddComponent<ShopItemSpawner>();
            tienda.itemPrefab = PrefabBotella;
        }

        float proximoBrillo;
        readonly HashSet<BotellaItem> conBrillo = new HashSet<BotellaItem>();

        /// <summary>
        /// Driven by Time.time: proximoBrillo is pushed one second ahead each time it passes, so
        /// PonerBrillos runs at most about once a second.
        /// </summary>
        void Update()
        {
            if (Time.time >= proximoBrillo)
            {
                proximoBrillo = Time.time + 1f;
                PonerBrillos();
            }
            if (teclaLocalizar != null && teclaLocalizar.Value != KeyCode.None && Input.GetKeyDown(teclaLocalizar.Value))
            { Localizar(); }
            if (puesto != null)
            {
                puesto.transform.localPosition = new Vector3(tiendaX.Value, tiendaY.Value, tiendaZ.Value);
                puesto.transform.localRotation = Quaternion.Euler(tiendaInclinacion.Value, tiendaGiro.Value, 0);
            }
        }

        /// <summary>
        /// Casts a ray up to 20 units from the main camera against all layers, ignoring triggers.
        /// It keeps the nearest hit that does not belong to the player rig or the camera.
        /// </summary>
        void Localizar()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            RaycastHit hit = default(RaycastHit);
            bool alguno = false;
            float menor = float.MaxValue;
            foreach (RaycastHit h in Physics.RaycastAll(cam.transform.position, cam.transform.forward, 20f, ~0, QueryTriggerInteraction.Ignore))
            {
                bool propio = false;
                // Walks up the hit's parents, so any collider nested under the player controller
                // or the camera is skipped.
                for (Transform t = h.transform; t != null; t = t.parent)
                {
                    if (t.name.StartsWith("OVRPlayerController") || t == cam.transform)
                    { propio = true; break; }
                }
                // RaycastAll does not return hits in distance order, so the nearest one is tracked
                // by hand.
                if (propio || h.distance >= menor) { continue; }
                menor = h.distance; hit = h; alguno = true;
            }
            if (alguno)
            {
                Transform raizIsla = null;
                string cadena = "";
                // Builds the parent chain from the root down. A hit "rock" under "cliff" under
                // "island 3" gives "island 3 > cliff > rock". The nearest ancestor whose name
                // starts with "island " becomes the reference.
                for (Transform t = hit.transform; t != null; t = t.parent)
                {
                    cadena = t.name + (cadena == "" ? "" : " > " + cadena);
                    if (raizIsla == null && t.name.StartsWith("island ")) { raizIsla = t; }
                }
                // Fallback when no ancestor is an island: among all transforms under the hit's
                // root, the "island " object closest to the hit point by squared distance is used.
                // If none exists, the root itself is used.
                if (raizIsla == null)
                {
                    float mejor = float.MaxValue;
                    foreach (Transform t in hit.transform.root.GetComponentsInChildren<Transform>())
                    {
                        if (!t.name.StartsWith("island ")) { continue; }
                        float d = (t.position - hit.point).sqrMagnitude;
                        if (d < mejor) { mejor = d; raizIsla = t; }
                    }
                }
                if (raizIsla == null) { raizIsla = hit.transform.root; }
                Logger.LogInfo("LOCALIZAR: cadena de padres: " + cadena);
                Vector3 pt = raizIsla.InverseTransformPoint(hit.point);
                Logger.LogInfo("LOCALIZAR: escena '" + raizIsla.gameObject.scene.name + "', raiz '" + raizIsla.name
                    + "', objeto '" + hit.transform.name + "', punto respecto a la raiz (" + pt.x.ToString("F3") + ", " + pt.y.ToString("F3") + ", " + pt.z.ToString("F3") + ")");
                try
                {
                    // The log line above uses the current culture, but the file line uses the
                    // invariant culture. This keeps the decimal point fixed, since semicolons
                    // separate the coordinates.
                    string ruta = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "escondites_marcados.txt");
                    string linea = System.DateTime.Now.ToString("dd/MM HH:mm") + " | " + raizIsla.name
                        + " | punto " + pt.x.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                        + "; " + pt.y.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                        + "; " + pt.z.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                        + " | toca '" + hit.transform.name + "' | mundo " + hit.point.ToString("F1");
                    System.IO.File.AppendAllText(ruta, linea + System.Environment.NewLine);
                    NotificationUi.instance?.ShowNotification("escondite marcado");
                }
                catch (System.Exception e) { Logger.LogWarning("No he podido apuntar el escondite: " + e.Message); }
            }
        }

        /// <summary>
        /// Unity-destroyed bottles compare equal to null, so they are purged from both sets. Each
        /// live bottle gets exactly one Destello, tracked by conBrillo. The glow object survives
        /// scene loads and keeps a reference to its bottle.
        /// </summary>
        void PonerBrillos()
        {
            BotellaItem.Todas.RemoveWhere(delegate (BotellaItem x) { return x == null; });
            foreach (BotellaItem b in BotellaItem.Todas)
            {
                if (conBrillo.Contains(b)) { continue; }
                conBrillo.Add(b);
                Destello d = new GameObject("brillo botella").AddComponent<Destello>();
                d.botella = b;
                DontDestroyOnLoad(d.gameObject);
                Logger.LogInfo("TESORO: brillo puesto a una botella");
            }
            conBrillo.RemoveWhere(delegate (BotellaItem x) { return x == null; });
        }

        public void AbrirBotella(BotellaItem botella)
        {
            StartCoroutine(Abrir(botella));
        }

        /// <summary>
        /// The bottle's pose is saved before it is destroyed, so the scroll appears where the
        /// bottle was. If no scroll prefab is found, the coroutine stops before touching the
        /// bottle.
        /// </summary>
        IEnumerator Abrir(BotellaItem botella)
        {
            // el mapa de un sitio que NO este sacado ya
            int sitio = Mapas.ElegirSitio();
            // previews personalizados (24720+i); si no hay sitio libre, el pergamino enrollado normal
            int modelo = sitio >= 0 ? Mapas.Base + sitio : IndicePergamino;
            GameObject prefabPergamino = (PrefabsDirectory.instance != null && modelo < PrefabsDirectory.instance.directory.Length)
                ? PrefabsDirectory.instance.directory[modelo] : null;
            Logger.LogInfo("TESORO: la botella trae el mapa de " + (sitio >= 0 ? Escondites.Lista[sitio].Clave : "(ninguno libre)"));
            if (prefabPergamino == null) { Logger.LogWarning("TESORO: no encuentro el pergamino del juego"); yield break; }

            Vector3 donde = botella.transform.position;
            Quaternion giro = botella.transform.rotation;

            // soltar lo que lleva en la mano (normalmente la propia botella)
            GoPointer puntero = FindObjectOfType<GoPointer>();
            bool soltada = LlamarSoltar(puntero);
            // One physics step passes between releasing the bottle from the hand and destroying
            // it. If none of the drop methods worked, the bottle's private held field is cleared
            // directly.
            yield return new WaitForFixedUpdate();
            if (!soltada) { Traverse.Create(botella).Field("held").SetValue(null); }

            // destruir la botella con su propio DestroyItem si existe; si no, a mano
            var destruir = AccessTools.Method(typeof(ShipItem), "DestroyItem");
            // DestroyItem is used only if it exists and takes no parameters. Otherwise the bottle
            // is removed from saving and both its separate rigidbody object and itself are
            // destroyed.
            if (destruir != null && destruir.GetParameters().Length == 0)
            {
                try { destruir.Invoke(botella, null); Logger.LogInfo("TESORO: botella destruida con DestroyItem"); }
                catch (System.Exception e) { Logger.LogWarning("TESORO: DestroyItem fallo: " + (e.InnerException ?? e).Message); }
            }
            else
            {
                SaveablePrefab saveB = botella.GetComponent<SaveablePrefab>();
                var quitar = AccessTools.Method(typeof(SaveablePrefab), "Unregister");
                if (saveB != null && quitar != null) { quitar.Invoke(saveB, null); }
                if (botella.itemRigidbodyC != null) { Destroy(botella.itemRigidbodyC.gameObject); }
                Destroy(botella.gameObject);
            }

            GameObject pergamino = Instantiate(prefabPergamino, donde, giro);
            ShipItem si = pergamino.GetComponent<ShipItem>();
            if (si == null) { Destroy(pergamino); yield break; }
            // Marks the scroll as already owned, then registers it for saving through the private
            // parameterless RegisterToSave.
            si.sold = true;

            SaveablePrefab save = pergamino.GetComponent<SaveablePrefab>();
            var registrar = save != null ? AccessTools.Method(typeof(SaveablePrefab), "RegisterToSave") : null;
            if (registrar != null && registrar.GetParameters().Length == 0) { registrar.Invoke(save, null); }

            // esperar a que el pergamino tenga su rigidbody
            for (int i = 0; i < 30 && si.itemRigidbodyC == null; i++) { yield return new WaitForFixedUpdate(); }
            // Waits up to 30 physics steps for the scroll's rigidbody to appear, plus one more.
            // Then the item's own parameterless OnLoad runs, if it has one.
            yield return new WaitForFixedUpdate();
            var onLoad = AccessTools.Method(si.GetType(), "OnLoad");
            if (onLoad != null && onLoad.GetParameters().Length == 0)
            {
                try { onLoad.Invoke(si, null); } catch (System.Exception e) { Logger.LogWarning("TESORO: OnLoad del pergamino fallo: " + (e.InnerException ?? e).Message); }
            }

            if (puntero != null)
            {
                // PickUpItem is chosen by name and shape: the first overload with a single
                // parameter that can take this item's type. It puts the scroll in the player's
                // hand.
                foreach (var m in typeof(GoPointer).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (m.Name != "PickUpItem") { continue; }
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(si.GetType()))
                    {
                        try { m.Invoke(puntero, new object[] { si }); }
                        catch (System.Exception e) { Logger.LogWarning("TESORO: no he podido darte el pergamino: " + (e.InnerException ?? e).Message); }
                        break;
                    }
                }
            }
            Logger.LogInfo("TESORO: botella abierta, pergamino en la mano");
            NotificationUi.instance?.ShowNotification("You break the bottle\nand take out the message");
            if (sonidoRotura != null && Camera.main != null)
            {
                // The clip plays half a unit in front of the camera at volume 0.7.
                AudioSource.PlayClipAtPoint(sonidoRotura, Camera.main.transform.position + Camera.main.transform.forward * 0.5f, 0.7f);
            }
        }

        AudioClip sonidoRotura;

        /// <summary>
        /// Reads a RIFF WAV by walking its chunks from byte 12. The fmt chunk gives the channel
        /// count at +10, the sample rate at +12 and the bits per sample at +22. Reading stops at
        /// the data chunk, whose length is cut to the bytes actually present. Only 16-bit PCM is
        /// accepted, and any failure returns null.
        /// </summary>
        AudioClip CargarWav(string ruta)
        {
            try
            {
                if (!File.Exists(ruta)) { Logger.LogWarning("No encuentro el sonido " + ruta); return null; }
                byte[] b = File.ReadAllBytes(ruta);
                int canales = 1, hz = 44100, bits = 16, pos = 12, datos = -1, largo = 0;
                while (pos + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                    int tam = System.BitConverter.ToInt32(b, pos + 4);
                    if (id == "fmt ") { canales = System.BitConverter.ToInt16(b, pos + 10); hz = System.BitConverter.ToInt32(b, pos + 12); bits = System.BitConverter.ToInt16(b, pos + 22); }
                    else if (id == "data") { datos = pos + 8; largo = Mathf.Min(tam, b.Length - datos); break; }
                    // Chunks are padded to an even size, so a 17-byte chunk advances the position
                    // by 8 + 17 + 1 = 26.
                    pos += 8 + tam + (tam & 1);
                }
                if (datos < 0 || bits != 16) { Logger.LogWarning("El sonido " + ruta + " no es un wav de 16 bits"); return null; }
                // Each sample is two bytes, scaled by 1/32768 into the range [-1, 1). Channels are
                // interleaved, so the clip length is given in frames. For example, 88200 stereo
                // bytes give 44100 samples and 22050 frames.
                int muestras = largo / 2;
                float[] s = new float[muestras];
                for (int i = 0; i < muestras; i++) { s[i] = System.BitConverter.ToInt16(b, datos + i * 2) / 32768f; }
                AudioClip clip = AudioClip.Create("botella rota", muestras / canales, canales, hz, false);
                clip.SetData(s, 0);
                return clip;
            }
            catch (System.Exception e) { Logger.LogWarning("No he podido cargar el sonido: " + e.Message); return null; }
        }

        /// <summary>
        /// Tries the named parameterless GoPointer methods in order and stops at the first one that
        /// runs without throwing. Returns false if there is no pointer or none of them worked.
        /// </summary>
        bool LlamarSoltar(GoPointer puntero)
        {
            if (puntero == null) { return false; }
            foreach (string nombre in new[] { "DropItem", "DropHeldItem", "ReleaseItem" })
            {
                var m = AccessTools.Method(typeof(GoPointer), nombre);
                if (m == null || m.GetParameters().Length != 0) { continue; }
                try { m.Invoke(puntero, null); Logger.LogInfo("TESORO: botella soltada con " + nombre); return true; }
                catch (System.Exception e) { Logger.LogWarning("TESORO: " + nombre + " fallo: " + (e.InnerException ?? e).Message); }
            }
            Logger.LogWarning("TESORO: no encuentro como soltar lo que llevas en la mano");
            return false;
        }

        [HarmonyPatch(typeof(PrefabsDirectory), "Start")]
        static class ParcheDirectorio
        {
            /// <summary>
            /// Runs before PrefabsDirectory.Start, so the new slots are already filled when Start
            /// uses the directory.
            /// </summary>
            static void Prefix(PrefabsDirectory __instance)
            {
                Plugin.Insertar(__instance);
            }
        }
    }
}

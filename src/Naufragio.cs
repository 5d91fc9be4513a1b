using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TesoroMod
{
    // Eventos del mar: de vez en cuando, en pleno mar abierto, aparece a unos cientos de
    // metros lo que queda de un barco hundido - una botella, un barril medio lleno, unos
    // trozos de madera a la deriva y una caja con provisiones.
    // Todo son objetos del propio juego; cuando te alejas mucho de ellos, se borran.
    // GameState.playing garantiza que esto solo ocurre durante una partida cargada
    // (en el menu y en la pantalla de carga no, para no crear objetos).
    public class Naufragio : MonoBehaviour
    {
        public static Naufragio Instancia;

        public void Configurar(ConfigFile cfg, ManualLogSource logger)
        {
            // Instancia is valid only once Configurar has run.
            Instancia = this;
            log = logger;
            probabilidad = cfg.Bind("Shipwreck", "Chance", 0.010f, "Chance (0-1) of finding wreckage at each check while sailing in open sea");
            cadaSegundos = cfg.Bind("Shipwreck", "CheckEverySeconds", 60f, "Seconds between checks");
            distMin = cfg.Bind("Shipwreck", "MinDistance", 150f, "Minimum distance ahead of you (m)");
            distMax = cfg.Bind("Shipwreck", "MaxDistance", 300f, "Maximum distance ahead of you (m)");
            angulo = cfg.Bind("Shipwreck", "Angle", 45f, "Degrees left/right of your heading");
            distBorrar = cfg.Bind("Shipwreck", "RemoveDistance", 500f, "Wreckage you leave behind disappears at this distance (m)");
            radioSinIslas = cfg.Bind("Shipwreck", "NoLandRadius", 400f, "No land may be closer than this to the wreckage (m)");
            velocidadMin = cfg.Bind("Shipwreck", "MinSpeed", 1.5f, "Only while moving at least this fast (m/s)");
            distTesoro = cfg.Bind("Treasure", "FindDistance", 60f, "The treasure appears when you get this close (m) to its hiding place with its map");
            // The first check comes one full interval after configuration.
            proximaTirada = Time.time + cadaSegundos.Value;
        }

        private ManualLogSource log;
        private readonly List<ShipItem> flotando = new List<ShipItem>();
        private readonly Dictionary<ShipItem, float> lejosDesde = new Dictionary<ShipItem, float>();
        private Vector3 rumbo = Vector3.forward;
        private int forzarExtra = -1;
        private int cajaPequena = -1;
        private const float ProbOro = 0.015f;    // de los cofres, cuántos traen al lado una caja de oro
        private const float ProbPlata = 0.050f;  // y cuántos, otra de plata
        private const float ProbGrande = 0.005f; // y cuántos traen además un cofre grande (1 de cada 200)
        private const int CajaVacia = 1;         // la caja por defecto si no se encuentra otra más pequeña
        private const int CajaOro = 22;
        private const int CajaPlata = 226;
        private ConfigEntry<float> probabilidad, cadaSegundos, distMin, distMax, angulo, distBorrar, radioSinIslas, velocidadMin;
        private Vector3 posAnterior;
        private float tAnterior, velocidad, proximaTirada;

        private void Update()
        {
            // log is set only by Configurar, so nothing runs before it.
            if (log == null) return;
            var cam = Camera.main;
            if (cam == null || !GameState.playing || GameState.currentlyLoading) return;

            // velocidad del barco
            if (Time.time - tAnterior > 2f)
            {
                var d = cam.transform.position - posAnterior; d.y = 0;
                var v = d.magnitude / Mathf.Max(0.01f, Time.time - tAnterior);
                // Readings of 60 m/s or more are treated as a jump and dropped, but position and
                // time are still reset below. The heading only changes if the camera moved more
                // than 0.2 m (0.04 = 0.2 squared) since the last sample. Example: 30 m in 2.0 s
                // gives 15 m/s.
                if (v < 60f) { velocidad = v; if (d.sqrMagnitude > 0.04f) rumbo = d.normalized; }
                posAnterior = cam.transform.position; tAnterior = Time.time;
            }

            Vigilar(cam);

            // ¿llego el pirata al escondite de la isla con su mapa?
            if (Time.time >= proximaBusqueda) { proximaBusqueda = Time.time + 2f; BuscarTesoros(cam); }

            if (Time.time < proximaTirada) return;
            // The interval never drops below 5 s, whatever CheckEverySeconds says.
            proximaTirada = Time.time + Mathf.Max(5f, cadaSegundos.Value);
            Intentar(cam, false);
        }
        private float proximaBusqueda;
        private ConfigEntry<float> distTesoro;

        // si tienes un mapa activo, la isla ya está cargada y llegas cerca del escondite,
        // aparece el tesoro enterrado en él
        private void BuscarTesoros(Camera cam)
        {
            if (distTesoro == null) return;
            foreach (var m in Mapas.Activos())
            {
                // Map spots outside the hiding-place list are ignored.
                if (m.Sitio < 0 || m.Sitio >= Escondites.Lista.Count) continue;
                var e = Escondites.Lista[m.Sitio];
                var isla = Escondites.Isla(e.Isla);
                if (isla == null || Mathf.Abs(isla.position.y) > 3f) continue; // no está cargada, o en otro sitio
                var punto = isla.TransformPoint(e.Local);
                // Only horizontal distance counts; height is ignored.
                var d = punto - cam.transform.position; d.y = 0;
                float dist = d.magnitude;
                if (dist > distTesoro.Value) continue;

                m.Item.health = MapaTesoro.MarcaEncontrado; // marcado como ya visto
                log.LogInfo("TESORO: llegas al escondite " + e.Clave + " (a " + dist.ToString("F0") + " m): aparece el tesoro");
                StartCoroutine(CrearTesoro(punto + Vector3.up * 0.3f));
            }
        }

        public void Forzar()
        {
            var cam = Camera.main;
            if (cam != null) Intentar(cam, true);
        }

        // varias pruebas del cofre: con caja de oro, con caja de plata y sin premio, por turno
        private int pruebaN = 0;
        public void ProbarCofre()
        {
            pruebaN++;
            // The test prize cycles with the call count: 1 gives gold, 2 gives silver, 3 gives
            // none, then it repeats.
            forzarExtra = pruebaN % 3 == 1 ? CajaOro : (pruebaN % 3 == 2 ? CajaPlata : -1);
            var cam = Camera.main; if (cam == null) return;
            // 1.5 m ahead along the camera's horizontal facing. Looking straight down, the
            // projection is zero and the chest appears at the camera.
            var p = cam.transform.position + Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized * 1.5f;
            StartCoroutine(CrearCofre(p, Tesoros.BotinAlAzar().ToArray()));
        }

        // ===================== EL TESORO ENTERRADO =====================
        // El tesoro no está flotando en el mar: está enterrado en el escondite que marca el
        // mapa. Al llegar, sale un alijo al azar según su peso: un cofre pirata con botín, o
        // unos cuantos objetos en corro.

        private static readonly string[] TiposTesoro = { "cofre pirata", "taberna", "tabaco", "lana y cuero", "contrabandista", "noble", "especiero", "gourmet" };
        // qué tesoro toca en cada sitio - el más frecuente, el de taberna
        private static readonly float[] PesosTesoro = { 10f, 22f, 20f, 17f, 12f, 9f, 6f, 4f };
        // cada tesoro, su alijo; el cofre pirata lleva botín al azar:
        private static readonly int[][] Alijos = {
            null,                                                     // cofre pirata
            new int[] { 11, 11, 12, 232 },                                    // taberna
            new int[] { 207, 210, 232 },                                      // tabaco
            new int[] { 222, 219 },                                           // lana y cuero
            new int[] { 11, 11, 28, 211 },                                    // contrabandista
            new int[] { 28, 230, 30 },                                        // noble
            new int[] { 234, 24, 5 },                                         // especiero
            new int[] { 202, 13 },                                            // gourmet
        };

        private static readonly int[] Pescado = { 31, 32, 33, 34, 35, 36, 37, 38 };
        private static readonly int[] Carne = { 39, 41, 54, 154 };
        private static readonly int[] Verdura = { 150, 151, 152, 153 };
        private static readonly int[] Fruta = { 44, 147, 149, 42, 49 };
        /// <summary>
        /// One barrel type is picked uniformly from these three.
        /// </summary>
        private static readonly int[] Barriles = { 10, 13, 11 };

        public IEnumerator CrearTesoro(Vector3 p, int tipo = -1)
        {
            if (tipo < 0)
            {
                float sum = 0; foreach (float w in PesosTesoro) sum += w;
                float r = Random.value * sum; tipo = 0;
                // This is a weighted pick. The weights add up to 100, so with r = 35 it goes 35-10
                // = 25, 25-22 = 3, 3-20 = -17 and stops at index 2 (tabaco). The loop bound keeps
                // r = sum (Random.value can be 1) on the last type instead of running past the
                // array.
                while (tipo < PesosTesoro.Length - 1) { r -= PesosTesoro[tipo]; if (r <= 0) break; tipo++; }
            }
            log.LogInfo("TESORO: " + TiposTesoro[tipo]);
            if (Alijos[tipo] == null) { yield return CrearCofre(p, Tesoros.BotinAlAzar().ToArray()); yield break; }
            var cajas = Alijos[tipo];
            for (int i = 0; i < cajas.Length; i++)
            {
                // Objects are spread evenly on a 0.9 m circle, 0.4 m up. With 4 objects they are
                // 90 degrees apart.
                float ang = i * Mathf.PI * 2 / cajas.Length;
                var q = p + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 0.9f + Vector3.up * 0.4f;
                yield return CrearObjeto(cajas[i], q, _ => { });
            }
        }

        // Pruebas: uno de cada alijo por turno. Si es el cofre pirata, además va con el cáliz
        // y la cruz dentro.
        private int pruebaTesoro = 0;
        public void ProbarTesoro()
        {
            var cam = Camera.main; if (cam == null) return;
            var p = cam.transform.position + Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized * 2.5f;
            // Cycles through all eight treasure types; index 0 is the pirate chest.
            int tipo = pruebaTesoro % TiposTesoro.Length; pruebaTesoro++;
            if (tipo == 0)
            {
                // el cofre pirata: con su botín al azar + cáliz + cruz
                var contenido = Tesoros.BotinAlAzar();
                // Chalice and cross are added at the front only when missing; the cross is
                // inserted last, so it ends up first.
                if (Tesoros.Caliz != null && !contenido.Contains(Tesoros.Caliz.Indice)) contenido.Insert(0, Tesoros.Caliz.Indice);
                if (Tesoros.Cruz != null && !contenido.Contains(Tesoros.Cruz.Indice)) contenido.Insert(0, Tesoros.Cruz.Indice);
                StartCoroutine(CrearCofre(p, contenido.ToArray()));
            }
            else StartCoroutine(CrearTesoro(p, tipo));
        }

        // el cofre grande, de prueba
        public void ProbarCofreGrande()
        {
            var cam = Camera.main; if (cam == null) return;
            var p = cam.transform.position + Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized * 2.0f;
            StartCoroutine(CrearCofreGrande(p));
        }

        private IEnumerator CrearCofreGrande(Vector3 p)
        {
            ShipItem cg = null;
            // The big chest only gets its OnLoad; no inventory is filled.
            yield return CrearObjeto(Plugin.IndiceCofreGrande, p, x => cg = x);
            if (cg == null) yield break;
            LlamarOnLoad(cg);
            log.LogInfo("COFRE GRANDE: creado");
        }

        // El cofre: una caja con su inventario lleno con el contenido que se le pide, hasta
        // donde quepa.
        public IEnumerator CrearCofre(Vector3 p, int[] contenido)
        {
            ShipItem cofre = null;
            yield return CrearObjeto(Plugin.IndiceCofre, p, x => cofre = x);
            if (cofre == null) yield break;
            var inv = PrepararCaja(cofre);
            if (inv == null) { log.LogWarning("COFRE: sin inventario"); yield break; }

            // lo que no cabe en el cofre, fuera
            contenido = Tesoros.Recortar(contenido, Plugin.Instancia.ColumnasCofre * Plugin.Instancia.FilasCofre);
            // cada objeto, dentro del cofre
            foreach (int indice in contenido)
            {
                ShipItem item = null;
                // Each object is spawned 3 m above the chest and moved into its inventory after
                // the frame ends.
                yield return CrearObjeto(indice, p + Vector3.up * 3f, x => item = x);
                if (item == null) continue;
                yield return new WaitForEndOfFrame();
                item.sold = true;
                try { inv.InsertItem(item); }
                catch (Exception e) { log.LogWarning("COFRE: no he podido meter " + item.name + ": " + e.Message); }
            }
            // hay cofres con premio: al lado traen una caja de oro o una de plata
            float premio = Random.value;
            // With Random.value below 0.015 the prize is gold, from 0.015 up to 0.065 it is
            // silver, and otherwise there is none: 1.5 %, 5 % and 93.5 %.
            int premioIdx = premio < ProbOro ? CajaOro : (premio < ProbOro + ProbPlata ? CajaPlata : -1);
            // A forced prize overrides the roll and is cleared here, so it applies once, to
            // whichever chest reaches this line first.
            if (forzarExtra >= 0) { premioIdx = forzarExtra; forzarExtra = -1; }
            if (premioIdx >= 0)
            {
                // The prize box goes 0.8 m to the chest's right; the big chest goes 1.3 m to its
                // left.
                var at = p + cofre.transform.right * 0.8f + Vector3.up * 0.3f;
                ShipItem caja = null;
                yield return CrearObjeto(premioIdx, at, x => caja = x);
                log.LogInfo("COFRE: con premio gordo al lado: " + (caja != null ? caja.name : "?"));
            }
            // y a veces, al otro lado, un cofre grande
            if (Random.value < ProbGrande)
                yield return CrearCofreGrande(p - cofre.transform.right * 1.3f + Vector3.up * 0.3f);
            string nombres = "";
            foreach (int indice in contenido)
            {
                var g = PrefabsDirectory.instance.directory[indice];
                nombres += (g != null ? g.GetComponent<ShipItem>().name : indice.ToString()) + ", ";
            }
            log.LogInfo("COFRE: creado con " + contenido.Length + " objetos: " + nombres);
        }

        // ===================== cuándo y dónde =====================

        private void Intentar(Camera cam, bool forzar)
        {
            if (!forzar)
            {
                if (velocidad < velocidadMin.Value) return;
                // nunca dos a la vez, y botella por medio
                foreach (var s in flotando) if (s is BotellaItem) return;
                if (Mapas.Activos().Count >= 2) return;
                // At the default 0.01 chance and 60 s per check, that is about one wreck per 100
                // checks, roughly 100 minutes of sailing that meets the other conditions.
                if (Random.value > probabilidad.Value) return;
            }
            // Random yaw within ±Angle around the last measured heading, which is world forward
            // until the boat has moved.
            var dir = Quaternion.Euler(0, Random.Range(-angulo.Value, angulo.Value), 0) * rumbo;
            // al forzar, en el morro del barco (para que lo veas sin perderlo sabiendo dónde mirar)
            if (forzar) dir = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            // Forced wrecks sit 25 m away; others are uniform between MinDistance and MaxDistance.
            float dist = forzar ? 25f : Random.Range(distMin.Value, distMax.Value);
            var p = cam.transform.position + dir * dist;
            p.y = 0;
            // nada de restos delante de una isla
            if (!forzar && !MarAbierto(p)) { log.LogInfo("NAUFRAGIO: tocaba, pero hay tierra cerca"); return; }
            log.LogInfo("NAUFRAGIO: restos a " + dist.ToString("F0") + " m" + (forzar ? " (forzado)" : ""));
            StartCoroutine(Crear(p));
        }

        private bool MarAbierto(Vector3 p)
        {
            // Nine probes: the wreck point itself plus eight points every 45 degrees at
            // NoLandRadius. Each ray starts at y = 400 and reaches down to y = -200. Any
            // non-trigger collider found above -4 counts as land.
            for (int a = 0; a <= 8; a++)
            {
                var pp = p;
                if (a > 0) pp += Quaternion.Euler(0, a * 45f, 0) * Vector3.forward * radioSinIslas.Value;
                if (Physics.Raycast(new Vector3(pp.x, 400, pp.z), Vector3.down, out var h, 600f, ~0, QueryTriggerInteraction.Ignore)
                    && h.point.y > -4f) return false;
            }
            return true;
        }

        // ===================== limpieza =====================

        private void Vigilar(Camera cam)
        {
            // The loop walks backwards so that RemoveAt does not skip the next entry.
            for (int i = flotando.Count - 1; i >= 0; i--)
            {
                var s = flotando[i];
                if (s == null) { flotando.RemoveAt(i); continue; }
                // te lo has llevado: el juego ya se ha hecho cargo de él, ahora es tuyo
                if (s.held != null) { flotando.RemoveAt(i); continue; }
                float dist = Vector3.Distance(s.transform.position, cam.transform.position);
                if (dist > distBorrar.Value)
                {
                    if (!lejosDesde.ContainsKey(s)) lejosDesde[s] = Time.time;
                    // Wreckage must stay beyond RemoveDistance for more than 5 s in a row. Coming
                    // back within range clears the timer.
                    if (Time.time - lejosDesde[s] > 5f)
                    {
                        log.LogInfo("NAUFRAGIO: borro " + s.name + " (a " + dist.ToString("F0") + " m)");
                        // The timer entry is dropped before the item is destroyed and untracked.
                        lejosDesde.Remove(s); Borrar(s); flotando.RemoveAt(i);
                    }
                }
                else lejosDesde.Remove(s);
            }
        }

        private void Borrar(ShipItem s)
        {
            // si lleva algo dentro, se va con él
            var ci = s.GetComponent<CrateInventory>();
            if (ci != null)
            {
                var lista = Traverse.Create(ci).Field("containedItems").GetValue() as IList;
                if (lista != null)
                {
                    // The items are destroyed from a copy, so changes to containedItems while
                    // destroying cannot break the loop.
                    var copia = new System.Collections.ArrayList(lista);
                    foreach (var o in copia) { var it = o as ShipItem; if (it != null && it) Destruir(it); }
                }
            }
            Destruir(s);
        }

        // el juego tiene un metodo para quitar los objetos; si falla, se quita a mano
        private void Destruir(ShipItem s)
        {
            // If DestroyItem is absent, Invoke on null throws and the manual path below runs.
            // Errors raised inside DestroyItem arrive wrapped, so the logged message is the
            // wrapper's.
            try { AccessTools.Method(typeof(ShipItem), "DestroyItem").Invoke(s, null); }
            catch (Exception e)
            {
                log.LogWarning("NAUFRAGIO: DestroyItem fallo (" + e.Message + "), lo quito a mano");
                var sp = s.GetComponent<SaveablePrefab>();
                if (sp != null) AccessTools.Method(typeof(SaveablePrefab), "Unregister")?.Invoke(sp, null);
                // The rigidbody object is destroyed on its own before the item itself.
                if (s.itemRigidbodyC != null) UnityEngine.Object.Destroy(s.itemRigidbodyC.gameObject);
                UnityEngine.Object.Destroy(s.gameObject);
            }
        }

        // ===================== creación =====================
        //
        // Los objetos se registran para guardarse con la partida.

        private IEnumerator Crear(Vector3 p)
        {
            ShipItem botella = null;
            yield return CrearObjeto(Plugin.IndiceBotella,
                p + Vector3.up * 0.5f, x => botella = x);
            if (botella != null) flotando.Add(botella);

            // el barril, a un lado
            var lado = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(5f, 9f);
            ShipItem barril = null;
            yield return CrearObjeto(Barriles[Random.Range(0, Barriles.Length)], p + lado + Vector3.up * 1.0f, x => barril = x);
            if (barril != null)
            {
                // Whole litres from 8 to 60, written into the "health" member and converted to its
                // type.
                float lit = Mathf.Round(Random.Range(8f, 60f));
                PonerNumero(barril, "health", lit);
                flotando.Add(barril);
                log.LogInfo("NAUFRAGIO: barril de " + barril.name + " con " + lit + " litros");
            }

            // y trozos de madera alrededor, como si se hubiera hecho pedazos
            if (IndiceMadera() >= 0)
            {
                // Random.Range with ints excludes the upper bound, so this gives 2 or 3 pieces.
                int trozos = Random.Range(2, 4);
                for (int i = 0; i < trozos; i++)
                {
                    int madera = IndiceMadera();
                    var pm = p + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(4f, 12f);
                    ShipItem m = null;
                    yield return CrearObjeto(madera, pm + Vector3.up * 1.0f, x => m = x);
                    if (m != null) flotando.Add(m);
                }
            }

            // y una caja a la deriva: te la puedes llevar llena a tierra
            var pc = p + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(5f, 9f);
            ShipItem caja = null;
            yield return CrearObjeto(CajaPequena(), pc + Vector3.up * 1.0f, x => caja = x);
            // If the crate failed to spawn, nothing goes in it.
            if (caja == null) yield break;
            var inv = PrepararCaja(caja);
            // The crate is tracked even without an inventory, so it is still removed when left
            // behind.
            flotando.Add(caja);
            if (inv == null) yield break;
            // dentro, de todo un poco: pescado, carne, verdura, fruta
            int cuantos = Random.Range(3, 8);
            string resumen = "";
            for (int i = 0; i < cuantos; i++)
            {
                // The first item is always fish and the second fruit; the rest come from any of
                // the four groups.
                var grupo = i == 0 ? Pescado : (i == 1 ? Fruta : new[] { Pescado, Carne, Verdura, Fruta }[Random.Range(0, 4)]);
                ShipItem o = null;
                yield return CrearObjeto(grupo[Random.Range(0, grupo.Length)], pc + Vector3.up * 3f, x => o = x);
                if (o == null) continue;
                yield return new WaitForEndOfFrame();
                o.sold = true;
                try { inv.InsertItem(o); resumen += o.name + ", "; }
                catch (Exception e) { log.LogWarning("NAUFRAGIO: no he podido meter " + o.name + ": " + e.Message); }
            }
            log.LogInfo("NAUFRAGIO: caja con " + resumen);
        }

        private List<int> maderas;
        private int IndiceMadera()
        {
            // The scan runs once. An empty result is kept as well, so no driftwood is ever looked
            // for again while this component lives.
            if (maderas == null)
            {
                maderas = new List<int>();
                var d = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
                string elegidas = "";
                if (d != null)
                    for (int i = 0; i < d.Length; i++)
                        if (d[i] != null && d[i].name.ToLower().Contains("driftwood")
                            && d[i].GetComponent<ShipItem>() != null)
                        { maderas.Add(i); elegidas += d[i].name + ", "; }
                log.LogInfo("NAUFRAGIO: maderas a la deriva: " + (maderas.Count > 0 ? elegidas : "no encontradas"));
            }
            return maderas.Count > 0 ? maderas[Random.Range(0, maderas.Count)] : -1;
        }

        // La caja más pequeña de las que el juego sabe mostrar, elegida una vez por volumen
        // de su malla.
        private int CajaPequena()
        {
            // The choice is cached after the first call, including the CajaVacia fallback when the
            // search fails or finds nothing.
            if (cajaPequena >= 0) return cajaPequena;
            int elegida = CajaVacia; float menor = float.MaxValue;
            try
            {
                var d = PrefabsDirectory.instance.directory;
                var mallas = CrateInventoryUI.instance != null ? CrateInventoryUI.instance.containerMeshes : null;
                for (int i = 0; i < d.Length; i++)
                {
                    var g = d[i];
                    if (g == null || g.GetComponent<ShipItemCrate>() == null) continue;
                    var mf = g.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    // When the UI list of container meshes exists, only crates whose mesh is in it
                    // are considered.
                    if (mallas != null && Array.IndexOf(mallas, mf.sharedMesh) < 0) continue;
                    // acotada por el ancho, el largo y el alto del caparazón de su malla
                    var tamano = Vector3.Scale(mf.sharedMesh.bounds.size, g.transform.localScale);
                    float vol = tamano.x * tamano.y * tamano.z;
                    // y sin piezas "small box" dentro
                    bool hayCajitas = false;
                    foreach (var r in g.GetComponentsInChildren<Renderer>(true))
                        if (r.gameObject != g && r.name.StartsWith("small box")) { hayCajitas = true; break; }
                    if (!hayCajitas && vol < menor) { menor = vol; elegida = i; }
                }
                log.LogInfo("NAUFRAGIO: caja pequena elegida: " + elegida + " (" + (d[elegida] != null ? d[elegida].name : "?") + "), volumen " + menor.ToString("0.000"));
            }
            catch (Exception e) { log.LogWarning("NAUFRAGIO: no he podido buscar la caja pequena: " + e.Message); }
            cajaPequena = elegida;
            return elegida;
        }

        // Una caja: su OnLoad la prepara; si no tiene inventario, se le pone uno.
        private CrateInventory PrepararCaja(ShipItem caja)
        {
            LlamarOnLoad(caja);
            var inv = caja.GetComponent<CrateInventory>();
            if (inv == null)
            {
                inv = caja.gameObject.AddComponent<CrateInventory>();
                // The item's own crateInventory field is pointed at the new component too, not
                // only the GameObject.
                Traverse.Create(caja).Field("crateInventory").SetValue(inv);
            }
            caja.amount = 0f;
            try { caja.UpdateLookText(); } catch { }
            return inv;
        }

        private void LlamarOnLoad(ShipItem s)
        {
            var m = AccessTools.Method(s.GetType(), "OnLoad");
            // Only a parameterless OnLoad is called; any other signature is skipped silently.
            if (m == null || m.GetParameters().Length != 0) return;
            try { m.Invoke(s, null); }
            catch (Exception e) { log.LogWarning("NAUFRAGIO: OnLoad de " + s.name + " fallo: " + (e.InnerException ?? e).Message); }
        }

        // A los componentes "Good" del objeto se les quita la misión: todo campo entero
        // cuyo nombre lleve "mission" se pone a -1.
        private void SinMision(GameObject g)
        {
            foreach (var c in g.GetComponents<Component>())
            {
                if (c == null || c.GetType().Name != "Good") continue;
                foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.FieldType == typeof(int) && f.Name.ToLower().Contains("mission"))
                        f.SetValue(c, -1);
            }
        }

        private static void PonerNumero(object o, string nombre, float valor)
        {
            var f = AccessTools.Field(o.GetType(), nombre);
            // The float is converted to the member's type. If there is neither a field nor a
            // writable property, nothing is set and no error is raised.
            if (f != null) { f.SetValue(o, Convert.ChangeType(valor, f.FieldType)); return; }
            var p = AccessTools.Property(o.GetType(), nombre);
            if (p != null && p.CanWrite) p.SetValue(o, Convert.ChangeType(valor, p.PropertyType), null);
        }

        // Se instancia el prefab, se marca como vendido, se le quita la misión y se registra
        // para guardarse con la partida.
        private IEnumerator CrearObjeto(int indice, Vector3 pos, Action<ShipItem> listo)
        {
            var d = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (d == null || indice >= d.Length || d[indice] == null)
            {
                log.LogWarning("NAUFRAGIO: no existe el objeto " + indice);
                // The callback still runs with null, so callers see their local stay null and
                // stop.
                listo(null); yield break;
            }
            var go = UnityEngine.Object.Instantiate(d[indice], pos,
                Quaternion.Euler(0, Random.Range(0f, 360f), 0));
            var si = go.GetComponent<ShipItem>();
            // Prefabs without a ShipItem are destroyed at once.
            if (si == null) { UnityEngine.Object.Destroy(go); listo(null); yield break; }
            si.sold = true;
            SinMision(go);
            var sp = go.GetComponent<SaveablePrefab>();
            if (sp != null) sp.RegisterToSave();
            // y se espera a que el objeto tenga su rigidbody montado
            for (int i = 0; i < 30 && si.itemRigidbodyC == null; i++) yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            listo(si);
        }
    }

    // Cofre del tesoro: una caja con nombre propio; su precio, columnas y filas salen de la
    // configuración del mod.
    public class CofreItem : ShipItemCrate
    {
        public virtual string Nombre { get { return "treasure chest"; } }
        /// <summary>
        /// These fallbacks of 1000, 4 columns and 2 rows apply only while Plugin.Instancia is null.
        /// </summary>
        public virtual int Precio { get { return Plugin.Instancia != null ? Plugin.Instancia.PrecioCofre : 1000; } }
        public virtual int Columnas { get { return Plugin.Instancia != null ? Plugin.Instancia.ColumnasCofre : 4; } }
        public virtual int Filas { get { return Plugin.Instancia != null ? Plugin.Instancia.FilasCofre : 2; } }

        // el precio sale del configurale del mod: se vuelve a coger en cada recarga, para que
        // un cambio entre partidas aplique a los cofres ya existentes
        public override void OnLoad()
        {
            base.OnLoad();
            // The value is re-read from config on every load.
            value = Precio;
            UpdateLookText();
        }
        public override void UpdateLookText()
        {
            // si el texto del base falla, se sigue con el nombre propio
            try { base.UpdateLookText(); } catch { }
            // Only sold chests show the custom name; others keep the base text.
            if (sold) lookText = Nombre;
        }
    }
}

// Stand-in for the Unity engine: the frame loop, the messages to components, coroutines, copies and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// El bucle del motor. Solo lo llama el arranque: cada Fotograma avanza el tiempo 0.02 s y
    /// corre Start, Update, las corrutinas, LateUpdate, el fin de fotograma y las destrucciones.
    /// </summary>
    public static class Motor
    {
        internal static readonly List<GameObject> objetos = new List<GameObject>();
        internal static readonly List<Component> componentes = new List<Component>();
        internal static int cambios;
        static readonly List<MonoBehaviour> comportamientos = new List<MonoBehaviour>();
        static readonly List<Coroutine> rutinas = new List<Coroutine>();
        static readonly List<Object> porDestruir = new List<Object>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> mensajes = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, int> ordenes = new Dictionary<Type, int>();
        static int paso;

        /// <summary>Un prefab: un GameObject fuera de toda escena (sin Awake, Start ni Update).</summary>
        public static GameObject CrearPrefab(string nombre) { return new GameObject(nombre, null); }

        /// <summary>
        /// No FixedUpdate phase runs here, unlike Unity. A coroutine that yields
        /// WaitForFixedUpdate, null or a Coroutine returned by StartCoroutine simply resumes on the
        /// next frame, whereas Unity makes a yielded Coroutine wait until that coroutine finishes.
        /// </summary>
        public static void Fotograma()
        {
            Time.Avanzar();
            Input.EmpezarFotograma();
            paso++;
            foreach (MonoBehaviour mb in Activos()) { if (!mb.empezado && Vigente(mb)) { mb.empezado = true; Llamar(mb, "Start"); } }
            foreach (MonoBehaviour mb in Activos()) { if (mb.empezado && Vigente(mb)) { Llamar(mb, "Update"); } }
            paso++;
            foreach (Coroutine c in rutinas.ToArray())
            {
                if (c.espera is WaitForEndOfFrame || c.fotograma >= Time.frameCount) { continue; }
                if (c.espera is WaitForSeconds && Time.time < c.hasta) { continue; }
                Seguir(c);
            }
            foreach (MonoBehaviour mb in Activos()) { if (mb.empezado && Vigente(mb)) { Llamar(mb, "LateUpdate"); } }
            paso++;
            foreach (Coroutine c in rutinas.ToArray()) { if (c.espera is WaitForEndOfFrame && c.paso < paso) { Seguir(c); } }
            while (porDestruir.Count > 0)
            {
                Object o = porDestruir[0];
                porDestruir.RemoveAt(0);
                Acabar(o);
            }
            Input.AcabarFotograma();
        }

        static bool Vigente(MonoBehaviour mb)
        {
            return !mb.destruido && mb.enabled && mb.gameObject.activeInHierarchy && mb.gameObject.scene.isLoaded;
        }

        static List<MonoBehaviour> Activos()
        {
            return comportamientos.Where(mb => mb.despierto && Vigente(mb)).ToList();
        }

        internal static void Enganchar(GameObject g, Component c)
        {
            c.go = g;
            g.componentes.Add(c);
            componentes.Add(c);
            if (c is MonoBehaviour mb)
            {
                // Ordenados por [DefaultExecutionOrder] y, a igual orden, por llegada.
                int orden = Orden(mb.GetType());
                int i = comportamientos.Count;
                while (i > 0 && Orden(comportamientos[i - 1].GetType()) > orden) { i--; }
                comportamientos.Insert(i, mb);
            }
        }

        static int Orden(Type t)
        {
            if (!ordenes.TryGetValue(t, out int orden))
            {
                DefaultExecutionOrder a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                orden = ordenes[t] = a != null ? a.order : 0;
            }
            return orden;
        }

        internal static void Despertar(GameObject g)
        {
            if (!g.activeInHierarchy || !g.scene.IsValid()) { return; }
            foreach (Component c in g.componentes.ToArray()) { Despertar(c); }
            foreach (Transform h in g.transform.hijos.ToArray()) { Despertar(h.gameObject); }
        }

        internal static void Despertar(Component c)
        {
            if (c is MonoBehaviour mb && !mb.despierto && !mb.destruido)
            {
                mb.despierto = true;
                Llamar(mb, "Awake");
            }
        }

        // Los mensajes se buscan por nombre, a cualquier visibilidad, tambien en las clases base.
        static void Llamar(MonoBehaviour mb, string mensaje)
        {
            // Only these five parameterless messages are ever sent, so OnEnable, OnDisable and
            // FixedUpdate never run here as they do in Unity. A Start that returns IEnumerator is
            // invoked, but its enumerator is dropped and its body never runs, whereas Unity runs
            // it as a coroutine.
            Type tipo = mb.GetType();
            if (!mensajes.TryGetValue(tipo, out Dictionary<string, MethodInfo> tabla))
            {
                tabla = new Dictionary<string, MethodInfo>();
                foreach (string n in new[] { "Awake", "Start", "Update", "LateUpdate", "OnDestroy" })
                {
                    for (Type t = tipo; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null) { tabla[n] = m; break; }
                    }
                }
                mensajes[tipo] = tabla;
            }
            if (!tabla.TryGetValue(mensaje, out MethodInfo metodo)) { return; }
            try { metodo.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static Coroutine Empezar(MonoBehaviour dueno, IEnumerator rutina)
        {
            Coroutine c = new Coroutine { dueno = dueno };
            c.pila.Push(rutina);
            Seguir(c);
            if (!c.terminada) { rutinas.Add(c); }
            return c;
        }

        // Corre la corrutina hasta su siguiente espera; un IEnumerator anidado corre antes hasta su fin.
        static void Seguir(Coroutine c)
        {
            if (!Object.Vivo(c.dueno) || !c.dueno.gameObject.activeInHierarchy) { c.terminada = true; }
            while (!c.terminada)
            {
                if (c.pila.Count == 0) { c.terminada = true; break; }
                IEnumerator e = c.pila.Peek();
                bool sigue;
                try { sigue = e.MoveNext(); }
                catch (Exception ex) { Debug.LogError(ex); c.terminada = true; break; }
                if (!sigue) { c.pila.Pop(); continue; }
                if (e.Current is IEnumerator anidada) { c.pila.Push(anidada); continue; }
                c.espera = e.Current;
                c.paso = paso;
                c.fotograma = Time.frameCount;
                c.hasta = e.Current is WaitForSeconds w ? Time.time + w.segundos : 0f;
                return;
            }
            rutinas.Remove(c);
        }

        internal static Object Copiar(Object original, Transform padre, bool conSitio, Vector3 sitio, Quaternion giro)
        {
            if (original is Mesh malla) { return malla.Copia(); }
            if (original is Material mat) { return new Material(mat); }
            GameObject fuente = original as GameObject ?? (original as Component)?.gameObject;
            // Instantiate accepts only a GameObject, a Component, a Mesh or a Material here; Unity
            // can also clone other objects, such as ScriptableObjects.
            if (fuente == null) { throw new NotSupportedException("Instantiate: " + original); }
            Dictionary<Object, Object> mapa = new Dictionary<Object, Object>();
            GameObject copia = CopiarArbol(fuente, mapa);
            foreach (KeyValuePair<Object, Object> par in mapa)
            {
                if (par.Key is Component c && !(c is Transform)) { CopiarCampos(c, (Component)par.Value, mapa); }
            }
            copia.name = fuente.name + "(Clone)";
            if (padre != null) { copia.transform.Colgar(padre); }
            else { Escena.Activa().Meter(copia); }
            if (conSitio) { copia.transform.position = sitio; copia.transform.rotation = giro; }
            Despertar(copia);
            return original is Component oc ? mapa[oc] : copia;
        }

        static GameObject CopiarArbol(GameObject g, Dictionary<Object, Object> mapa)
        {
            GameObject c = new GameObject(g.name, null);
            c.activo = g.activo;
            mapa[g] = c;
            mapa[g.transform] = c.transform;
            c.transform.localPosition = g.transform.localPosition;
            c.transform.localRotation = g.transform.localRotation;
            c.transform.localScale = g.transform.localScale;
            foreach (Component comp in g.componentes)
            {
                if (comp is Transform) { continue; }
                Component nuevo = (Component)Activator.CreateInstance(comp.GetType(), true);
                Enganchar(c, nuevo);
                mapa[comp] = nuevo;
            }
            foreach (Transform h in g.transform.hijos) { CopiarArbol(h.gameObject, mapa).transform.Colgar(c.transform); }
            return c;
        }

        // Los campos se copian tal cual; las referencias dentro de la copia apuntan a la copia.
        static void CopiarCampos(Component de, Component a, Dictionary<Object, Object> mapa)
        {
            // Every instance field that is not marked [NonSerialized] or readonly is copied,
            // private ones included, and lists, arrays and other plain reference values end up
            // shared by the original and the copy. Unity copies only public or [SerializeField]
            // fields and gives the copy its own lists and serializable objects.
            for (Type t = de.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) { continue; }
                    object v = f.GetValue(de);
                    if (v is Object o && mapa.TryGetValue(o, out Object otro)) { v = otro; }
                    f.SetValue(a, v);
                }
            }
        }

        internal static void Destruir(Object o)
        {
            if (Object.Vivo(o) && !porDestruir.Contains(o)) { porDestruir.Add(o); }
        }

        static void Acabar(Object o)
        {
            if (!Object.Vivo(o)) { return; }
            if (o is GameObject g)
            {
                foreach (Transform h in g.transform.hijos.ToArray()) { Acabar(h.gameObject); }
                foreach (Component c in g.componentes.ToArray()) { Acabar(c); }
                if (g.transform.padre != null) { g.transform.padre.hijos.Remove(g.transform); }
                g.escena?.raices.Remove(g);
                objetos.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.despierto) { Llamar(mb, "OnDestroy"); }
                    comportamientos.Remove(mb);
                }
                c.gameObject.componentes.Remove(c);
                componentes.Remove(c);
            }
            o.destruido = true;
            cambios++;
        }
    }
}

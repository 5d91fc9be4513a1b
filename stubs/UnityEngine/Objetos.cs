// Stand-in for the Unity engine: objects, game objects, components, the hierarchy and their life.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] string nombre = "";
        [NonSerialized] internal bool destruido;

        public string name { get { return LeerNombre(); } set { PonerNombre(value); } }
        internal virtual string LeerNombre() { return nombre; }
        internal virtual void PonerNombre(string n) { nombre = n; }

        internal static bool Vivo(Object o) { return !ReferenceEquals(o, null) && !o.destruido; }
        public static implicit operator bool(Object o) { return Vivo(o); }

        // Un objeto destruido es igual a null, como en el motor.
        public static bool operator ==(Object a, Object b)
        {
            bool na = !Vivo(a), nb = !Vivo(b);
            if (na || nb) { return na && nb; }
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Equals here compares references only, so a destroyed object is not Equals(null). In
        /// Unity, Equals follows the same rule as ==, where a destroyed object equals null.
        /// </summary>
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Motor.Copiar(original, null, false, Vector3.zero, Quaternion.identity);
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Motor.Copiar(original, parent, false, Vector3.zero, Quaternion.identity);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Motor.Copiar(original, null, true, position, rotation);
        }
        public static void Destroy(Object obj) { Motor.Destruir(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) { return; }
            GameObject raiz = go.transform.root.gameObject;
            raiz.escena?.raices.Remove(raiz);
            Escena.Permanente().Meter(raiz);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Component c in Motor.componentes.ToArray())
            {
                if (c is T t && c.gameObject.activeInHierarchy && c.gameObject.scene.isLoaded) { return t; }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> componentes = new List<Component>();
        [NonSerialized] internal Escena escena;
        [NonSerialized] internal bool activo = true;
        [NonSerialized] readonly Transform t;

        public GameObject(string name) : this(name, Escena.Activa()) { }

        internal GameObject(string name, Escena e)
        {
            this.name = name;
            t = new Transform();
            Motor.Enganchar(this, t);
            e?.Meter(this);
            Motor.objetos.Add(this);
            Motor.cambios++;
        }

        public Transform transform { get { return t; } }
        public Scene scene { get { return new Scene(t.root.gameObject.escena); } }
        public bool activeSelf { get { return activo; } }
        public bool activeInHierarchy
        {
            get { return activo && (t.padre == null || t.padre.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (activo == value) { return; }
            activo = value;
            Motor.cambios++;
            if (value) { Motor.Despertar(this); }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type tipo)
        {
            Component c = (Component)Activator.CreateInstance(tipo, true);
            Motor.Enganchar(this, c);
            Motor.cambios++;
            if (activeInHierarchy && scene.IsValid()) { Motor.Despertar(c); }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in componentes) { if (c is T x) { return x; } }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> l = new List<T>();
            foreach (Component c in componentes) { if (c is T x) { l.Add(x); } }
            return l.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> l = new List<T>();
            Juntar(this, includeInactive, l);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            T[] todos = GetComponentsInChildren<T>(false);
            return todos.Length > 0 ? todos[0] : default(T);
        }

        static void Juntar<T>(GameObject g, bool inactivos, List<T> l)
        {
            if (!inactivos && !g.activo) { return; }
            foreach (Component c in g.componentes) { if (c is T x) { l.Add(x); } }
            foreach (Transform h in g.t.hijos) { Juntar(h.gameObject, inactivos, l); }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        internal override string LeerNombre() { return go.name; }
        internal override void PonerNombre(string n) { go.name = n; }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field here, unlike Unity's enabled property. Setting it sends no
        /// OnEnable or OnDisable, and in Motor it only gates Start, Update and LateUpdate, not
        /// Awake.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool despierto, empezado;

        /// <summary>
        /// Only this overload exists, and there is no StopCoroutine or StopAllCoroutines, unlike
        /// Unity. A coroutine ends only when it finishes or throws, or when its owner is destroyed
        /// or its GameObject is inactive.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return Motor.Empezar(this, routine); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; private set; }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> pila = new Stack<IEnumerator>();
        internal MonoBehaviour dueno;
        internal object espera;
        internal int paso, fotograma;
        internal float hasta;
        internal bool terminada;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float segundos;
        public WaitForSeconds(float seconds) { segundos = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
}

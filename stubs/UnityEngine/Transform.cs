// Stand-in for the Unity engine: the Transform hierarchy (position, rotation and scale).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform padre;
        internal readonly List<Transform> hijos = new List<Transform>();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get { return lp; } set { lp = value; Motor.cambios++; } }
        public Quaternion localRotation { get { return lr; } set { lr = value; Motor.cambios++; } }
        public Vector3 localScale { get { return ls; } set { ls = value; Motor.cambios++; } }

        public Transform parent
        {
            get { return padre; }
            set
            {
                // Como en el motor: la posicion, el giro y la escala en el mundo se conservan.
                Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
                Colgar(value);
                position = p; rotation = r;
                Vector3 sp = padre != null ? padre.lossyScale : Vector3.one;
                ls = new Vector3(s.x / sp.x, s.y / sp.y, s.z / sp.z);
            }
        }

        // Cambia de padre sin tocar los valores locales; al quedar en raiz sigue en su escena.
        internal void Colgar(Transform nuevo)
        {
            if (nuevo == padre || (nuevo != null && nuevo.IsChildOf(this))) { return; }
            Escena antes = root.gameObject.escena;
            if (padre != null) { padre.hijos.Remove(this); }
            else { gameObject.escena?.raices.Remove(gameObject); gameObject.escena = null; }
            padre = nuevo;
            if (nuevo != null) { nuevo.hijos.Add(this); }
            else { antes?.Meter(gameObject); }
            Motor.cambios++;
            if (gameObject.activeInHierarchy && gameObject.scene.IsValid()) { Motor.Despertar(gameObject); }
        }

        public Transform root { get { Transform t = this; while (t.padre != null) { t = t.padre; } return t; } }

        /// <summary>
        /// Unity's Find also accepts slash-separated paths to deeper descendants. This stub
        /// compares the whole string only with the names of direct children.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform h in hijos) { if (h.name == n) { return h; } }
            return null;
        }

        public Vector3 position
        {
            get { return padre == null ? lp : padre.TransformPoint(lp); }
            set { localPosition = padre == null ? value : padre.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return padre == null ? lr : padre.rotation * lr; }
            set { localRotation = padre == null ? value : Quaternion.Inverse(padre.rotation) * value; }
        }

        public Vector3 lossyScale { get { return padre == null ? ls : Vector3.Scale(padre.lossyScale, ls); } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = lp + lr * Vector3.Scale(ls, p);
            return padre == null ? local : padre.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 enPadre = padre == null ? p : padre.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(lr) * (enPadre - lp);
            return new Vector3(v.x / ls.x, v.y / ls.y, v.z / ls.z);
        }

        public bool IsChildOf(Transform otro)
        {
            for (Transform t = this; t != null; t = t.padre) { if (t == otro) { return true; } }
            return false;
        }
    }
}

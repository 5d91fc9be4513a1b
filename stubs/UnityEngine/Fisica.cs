// Stand-in for the Unity engine: colliders and ray casts against the box colliders of loaded scenes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        Vector3 c, s = Vector3.one;
        public Vector3 center { get { return c; } set { c = value; Motor.cambios++; } }
        public Vector3 size { get { return s; } set { s = value; Motor.cambios++; } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        struct Caja { public BoxCollider c; public Vector3 min, max; }
        static readonly List<Caja> cajas = new List<Caja>();
        static int version = -1;

        // Las cajas del mundo (posicion + centro, escaladas; el giro no cuenta), rehechas solo
        // cuando algo ha cambiado desde la ultima consulta.
        static List<Caja> Cajas()
        {
            if (version == Motor.cambios) { return cajas; }
            cajas.Clear();
            foreach (Component comp in Motor.componentes)
            {
                BoxCollider b = comp as BoxCollider;
                if (b == null || !b.gameObject.activeInHierarchy || !b.gameObject.scene.isLoaded) { continue; }
                Vector3 e = b.transform.lossyScale;
                Vector3 centro = b.transform.position + Vector3.Scale(b.center, e);
                Vector3 medio = Vector3.Scale(b.size, e) * 0.5f;
                medio = new Vector3(Math.Abs(medio.x), Math.Abs(medio.y), Math.Abs(medio.z));
                cajas.Add(new Caja { c = b, min = centro - medio, max = centro + medio });
            }
            version = Motor.cambios;
            return cajas;
        }

        /// <summary>
        /// Unlike Unity, layerMask and queryTriggerInteraction are ignored and only BoxColliders
        /// are hit, as boxes aligned to the world axes with their rotation dropped; a
        /// SphereCollider or MeshCollider never stops a ray.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> golpes = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Caja k in Cajas())
            {
                if (Cortar(origin, d, k, out float t) && t <= maxDistance)
                {
                    golpes.Add(new RaycastHit { point = origin + d * t, distance = t, collider = k.c });
                }
            }
            return golpes.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            bool alguno = false;
            foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!alguno || h.distance < hitInfo.distance) { hitInfo = h; alguno = true; }
            }
            return alguno;
        }

        // Como en el motor, un rayo que nace dentro de una caja no la toca.
        static bool Cortar(Vector3 o, Vector3 d, Caja k, out float t)
        {
            float entra = 0f, sale = float.MaxValue;
            t = 0f;
            if (!Eje(o.x, d.x, k.min.x, k.max.x, ref entra, ref sale)) { return false; }
            if (!Eje(o.y, d.y, k.min.y, k.max.y, ref entra, ref sale)) { return false; }
            if (!Eje(o.z, d.z, k.min.z, k.max.z, ref entra, ref sale)) { return false; }
            bool dentro = o.x > k.min.x && o.x < k.max.x && o.y > k.min.y && o.y < k.max.y && o.z > k.min.z && o.z < k.max.z;
            t = entra;
            return !dentro && entra <= sale;
        }

        static bool Eje(float o, float d, float min, float max, ref float entra, ref float sale)
        {
            if (Math.Abs(d) < 1e-9f) { return o >= min && o <= max; }
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
            entra = Math.Max(entra, t1);
            sale = Math.Min(sale, t2);
            return entra <= sale;
        }
    }
}

/*
 * Draws a camera-facing glint over a ShipItem that floats unattended near sea level. Start lazily
 * builds the shared texture, material and unit quad, then gives this object its own copy of the
 * material. LateUpdate hides the quad unless the item is free in the water, places it above the
 * item facing the camera, and picks either a sustained green night pulse or a brief yellow day
 * flash. OnDestroy frees the copied material. The botella field must be assigned after adding the
 * component, because a null item destroys the whole GameObject.
 */
using UnityEngine;

namespace TesoroMod
{
    public class Destello : MonoBehaviour
    {
        /// <summary>
        /// Built once, by the first Start to run: every glint shares the mesh and draws with its
        /// own copy of the material, since each sets its own colour.
        /// </summary>
        static Material material;
        static Mesh malla;

        /// <summary>
        /// Unity's null check is also true once the item's object is destroyed, so the glint
        /// removes itself along with it.
        /// </summary>
        public ShipItem botella;
        GameObject brillo;
        Renderer dibujo;
        const float NivelMar = 0f;
        const float DuracionDestello = 0.5f; // segundos que dura cada destello
        /// <summary>
        /// inicio starts at -10 so p is far above 1 before the first flash, for example (1 + 10) /
        /// 0.5 = 22, which keeps the quad hidden.
        /// </summary>
        float inicio = -10f, proximo;

        void Start()
        {
            if (material == null) CrearRecursos();
            brillo = gameObject; // el GameObject del componente es el propio brillo
            brillo.AddComponent<MeshFilter>().sharedMesh = malla;
            var mr = brillo.AddComponent<MeshRenderer>();
            // LateUpdate writes the colour into sharedMaterial, so each glint needs its own copy
            // to avoid tinting the others.
            mr.sharedMaterial = new Material(material);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            dibujo = mr;
            dibujo.enabled = false;
            proximo = Time.time + Random.Range(1f, 4f); // primer destello al poco
        }

        void LateUpdate()
        {
            // no hay botella que alumbrar -> adios
            if (botella == null) { Destroy(gameObject); return; }
            Camera cam = Camera.main;
            if (dibujo == null || cam == null) return;

            float y = botella.transform.position.y;
            // Visible only when the item is not held, not in an inventory slot, not aboard a boat,
            // and its y lies between -3 and 1.2.
            bool dentro = botella.held == null
                && (botella.itemRigidbodyC == null || botella.itemRigidbodyC.GetCurrentInventorySlot() == null)
                && botella.currentActualBoat == null
                && y > NivelMar - 3f && y < NivelMar + 1.2f;
            if (!dentro) { dibujo.enabled = false; return; }

            Vector3 centro = botella.transform.position + Vector3.up * 0.6f;
            float dist = Vector3.Distance(cam.transform.position, centro);
            brillo.transform.position = centro;
            // The quad lies in the XY plane, so pointing its forward axis from the camera to the
            // centre keeps it square to the view.
            brillo.transform.rotation = Quaternion.LookRotation(centro - cam.transform.position, cam.transform.up);

            float escala, pico;
            Color color;
            // A sun whose forward vector points upward is shining from below the horizon, which is
            // treated as night.
            if (RenderSettings.sun != null && RenderSettings.sun.transform.forward.y > 0.05f)
            {
                // de noche: brillo verde sostenido (parpadeo leve)
                float pulso = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.6f);
                // The scale grows with distance so the glint stays visible far away, for example
                // 50 m gives 0.8 + 1.5 = 2.3.
                escala = Mathf.Clamp(0.8f + dist * 0.03f, 0.8f, 6f);
                pico = 0.25f + 0.35f * pulso;
                color = new Color(0.45f, 1f, 0.7f, pico);
            }
            else
            {
                // de dia: un destello breve y amarillo cada 2-4 s
                if (Time.time >= proximo)
                {
                    inicio = Time.time;
                    proximo = Time.time + Random.Range(2f, 4f);
                }
                // p runs from 0 to 1 across the half-second flash. At 0.25 s p is 0.5 and cresta
                // is 1, which gives full alpha and full scale (8.2 at 100 m).
                float p = (Time.time - inicio) / DuracionDestello;
                if (p < 0f || p > 1f) { dibujo.enabled = false; return; }
                float cresta = Mathf.Sin(p * Mathf.PI);
                escala = Mathf.Clamp(1.2f + dist * 0.07f, 1.2f, 14f) * (0.5f + 0.5f * cresta);
                pico = cresta;
                color = new Color(1f, 0.95f, 0.75f, pico); // amarillo
            }

            dibujo.enabled = true;
            brillo.transform.localScale = Vector3.one * escala;
            dibujo.sharedMaterial.color = color;
        }

        void OnDestroy() { if (dibujo != null) Destroy(dibujo.sharedMaterial); }

        // Flash tipo pulso: un disco suave (gradiente radial: centro opaco, borde transparente)
        // con una raya en cruz horizontal+vertical.
        static void CrearRecursos()
        {
            const int R = 64;
            var tex = new Texture2D(R, R, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int iy = 0; iy < R; iy++)
            {
                for (int ix = 0; ix < R; ix++)
                {
                    // Maps pixel centres to roughly -1..1. Pixel 0 gives (0 - 32 + 0.5) / 32 =
                    // -0.984.
                    float dx = (ix - R / 2f + 0.5f) / (R / 2f);
                    float dy = (iy - R / 2f + 0.5f) / (R / 2f);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // The soft disc fades to zero at r = 1 / 2.2, about 0.45.
                    float alfa = Mathf.Clamp01(1f - r * 2.2f); // disco suave
                    // cruz de rayos
                    float cruz = Mathf.Clamp01(1f - Mathf.Abs(dx) * 14f) * Mathf.Clamp01(1f - Mathf.Abs(dy))
                               + Mathf.Clamp01(1f - Mathf.Abs(dy) * 14f) * Mathf.Clamp01(1f - Mathf.Abs(dx));
                    // The disc, the cross rays and a faint halo that fades out at r = 1 are summed
                    // and then clamped to 0..1.
                    float a = Mathf.Clamp01(alfa * alfa + cruz * 0.8f + Mathf.Clamp01(1f - r) * 0.15f);
                    tex.SetPixel(ix, iy, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();

            material = new Material(Shader.Find("Sprites/Default"));
            material.mainTexture = tex;
            // 3100 is later than the standard transparent queue (3000), so the glint draws after
            // ordinary transparent objects.
            material.renderQueue = 3100;

            malla = new Mesh();
            // The quad is one unit wide, so localScale equals its size in local units.
            malla.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            malla.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            malla.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            malla.RecalculateBounds();
        }
    }
}

// Stand-in for the Unity engine: meshes, materials, shaders, textures, renderers, cameras, lights and sound.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] vs = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];

        public Vector3[] vertices { get { return (Vector3[])vs.Clone(); } set { vs = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } set { uvs = (Vector2[])value.Clone(); } }
        public int[] triangles { get { return (int[])tris.Clone(); } set { tris = (int[])value.Clone(); } }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub. In Unity, a mesh reports false once its data has been uploaded
        /// with markNoLongerReadable, or when it was imported without Read/Write enabled.
        /// </summary>
        public bool isReadable { get { return true; } }

        public void RecalculateBounds()
        {
            if (vs.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vs[0], max = vs[0];
            foreach (Vector3 v in vs)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        internal Mesh Copia()
        {
            return new Mesh { name = name, vs = vs, uvs = uvs, tris = tris, bounds = bounds };
        }

        /// <summary>Un cubo centrado en el origen, leible.</summary>
        public static Mesh Cubo(float lado)
        {
            Mesh m = new Mesh { name = "cubo" };
            List<Vector3> v = new List<Vector3>();
            for (int i = 0; i < 8; i++) { v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f) * lado); }
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> conocidos = new Dictionary<string, Shader>();
        internal string[] propiedades;
        internal int cola;

        /// <summary>
        /// Only "Standard" and "Sprites/Default" are known here; each is built once and cached.
        /// Every other name gives null, including shaders Unity itself would find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (conocidos.TryGetValue(name, out Shader s)) { return s; }
            if (name == "Standard") { s = new Shader { name = name, cola = 2000, propiedades = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness" } }; }
            else if (name == "Sprites/Default") { s = new Shader { name = name, cola = 3000, propiedades = new[] { "_Color", "_MainTex" } }; }
            else { return null; }
            conocidos[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> numeros = new Dictionary<string, float>();
        Shader shader;
        public Color color { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            color = Color.white;
            renderQueue = shader != null ? shader.cola : 2000;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            name = source.name;
            foreach (KeyValuePair<string, float> p in source.numeros) { numeros[p.Key] = p.Value; }
        }

        public bool HasProperty(string name) { return shader != null && Array.IndexOf(shader.propiedades, name) >= 0; }
        public void SetFloat(string name, float value) { numeros[name] = value; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixeles;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            isReadable = true;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (!isReadable) { throw new InvalidOperationException("Texture '" + name + "' is not readable"); }
            if (pixeles == null) { pixeles = new Color[width * height]; }
            if (x >= 0 && y >= 0 && x < width && y < height) { pixeles[y * width + x] = color; }
        }

        public void Apply() { Apply(true, false); }
        /// <summary>
        /// Only makeNoLongerReadable has an effect here: nothing is uploaded and updateMipmaps is
        /// ignored, whereas Unity copies the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) { isReadable = false; pixeles = null; }
        }

        public void Compress(bool highQuality)
        {
            format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        /// <summary>Lee el tamano de la cabecera de un PNG o un JPEG; false con otros bytes.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity decodes the whole image into the texture's pixels. This stub reads only the
            // width and height from the header and discards any pixel data.
            if (data == null || data.Length < 24) { return false; }
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = GrandeEndian(data, 16, 4);
                height = GrandeEndian(data, 20, 4);
                format = TextureFormat.RGBA32;
                pixeles = null;
                return width > 0 && height > 0;
            }
            if (data[0] != 0xFF || data[1] != 0xD8) { return false; }
            int i = 2;
            while (i + 9 < data.Length)
            {
                if (data[i] != 0xFF) { return false; }
                int marca = data[i + 1];
                int largo = GrandeEndian(data, i + 2, 2);
                // SOF0..SOF15, salvo DHT (C4), JPG (C8) y DAC (CC): alto y ancho del cuadro.
                if (marca >= 0xC0 && marca <= 0xCF && marca != 0xC4 && marca != 0xC8 && marca != 0xCC)
                {
                    height = GrandeEndian(data, i + 5, 2);
                    width = GrandeEndian(data, i + 7, 2);
                    format = TextureFormat.RGB24;
                    pixeles = null;
                    return width > 0 && height > 0;
                }
                i += 2 + largo;
            }
            return false;
        }

        static int GrandeEndian(byte[] b, int i, int n)
        {
            int v = 0;
            for (int k = 0; k < n; k++) { v = (v << 8) | b[i + k]; }
            return v;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        Material[] materiales = new Material[0];
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get { return materiales.Length > 0 ? materiales[0] : null; }
            set { materiales = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materiales.Clone(); }
            set { materiales = (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        /// <summary>La primera camara activa de una escena cargada.</summary>
        public static Camera main
        {
            // Unity returns the first enabled camera tagged MainCamera. This stub ignores tags and
            // returns the first enabled camera that is active in a loaded scene.
            get
            {
                foreach (Component c in Motor.componentes)
                {
                    if (c is Camera cam && cam.enabled && cam.gameObject.activeInHierarchy && cam.gameObject.scene.isLoaded) { return cam; }
                }
                return null;
            }
        }
    }

    public class Light : Behaviour { }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
    }

    public sealed class AudioClip : Object
    {
        float[] muestras;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? samples / (float)frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, muestras = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int desde = offsetSamples * channels;
            if (desde < 0 || desde > muestras.Length) { return false; }
            Array.Copy(data, 0, muestras, desde, Math.Min(data.Length, muestras.Length - desde));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>El altavoz: una linea en la consola por sonido.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            // Unity creates a temporary AudioSource object at the position and plays the clip.
            // This stub plays nothing and only writes one console line.
            Console.WriteLine("[Info   : Altavoz] suena '" + clip.name + "' (" + clip.length.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                + " s) en " + position + " a volumen " + volume.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

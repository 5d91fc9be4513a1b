// Stand-in for BepInEx 5, the plug-in loader: the plug-in attribute and base class, settings, logging and loading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        PluginInfo info;
        ManualLogSource logger;
        ConfigFile config;

        BepInPlugin Metadatos { get { return (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)); } }

        public PluginInfo Info
        {
            get
            {
                // In this stub Info, Logger and Config are filled lazily on first read; BepInEx 5
                // sets all three in the BaseUnityPlugin constructor.
                if (info == null && !Bootstrap.Chainloader.PluginInfos.TryGetValue(Metadatos.GUID, out info))
                {
                    info = new PluginInfo { Metadata = Metadatos, Location = GetType().Assembly.Location, Instance = this };
                }
                return info;
            }
        }

        protected ManualLogSource Logger { get { return logger ?? (logger = new ManualLogSource(Metadatos.Name)); } }

        public ConfigFile Config
        {
            // The path is relative to the working directory here, while BepInEx builds it from its
            // Paths.ConfigPath.
            get { return config ?? (config = new ConfigFile(Path.Combine("BepInEx", "config", Metadatos.GUID + ".cfg"), true)); }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject gestor;

        /// <summary>
        /// Carga los plug-ins de una carpeta: registra el PluginInfo de cada BaseUnityPlugin con
        /// BepInPlugin y lo anade a "BepInEx_Manager", que sobrevive a las cargas de escena.
        /// </summary>
        public static void CargarCarpeta(string carpeta)
        {
            if (gestor == null)
            {
                gestor = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(gestor);
            }
            // Only the folder's top level is searched and plug-ins start in file order, with the
            // first of a repeated GUID kept; BepInEx 5 searches its plugins folder recursively,
            // orders plug-ins by dependency and keeps the newest version of a repeated GUID.
            foreach (string dll in Directory.GetFiles(carpeta, "*.dll"))
            {
                Type[] tipos;
                try { tipos = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception) { continue; }
                foreach (Type t in tipos)
                {
                    BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (t.IsAbstract || meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || PluginInfos.ContainsKey(meta.GUID)) { continue; }
                    PluginInfo info = new PluginInfo { Metadata = meta, Location = dll };
                    PluginInfos[meta.GUID] = info;
                    Console.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                    info.Instance = (BaseUnityPlugin)gestor.AddComponent(t);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string nombre;
        public ManualLogSource(string sourceName) { nombre = sourceName; }

        public void LogInfo(object data) { Escribir("Info   ", data); }
        public void LogWarning(object data) { Escribir("Warning", data); }
        public void LogError(object data) { Escribir("Error  ", data); }

        void Escribir(string nivel, object data) { Console.WriteLine("[" + nivel + ": " + nombre + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string ruta;
        readonly Dictionary<string, string> leidos = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entradas = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ruta = configPath;
            // saveOnInit is ignored, so a missing file is not created here; BepInEx saves at once
            // when it is true, while here the file first appears on the first Bind.
            if (!File.Exists(ruta)) { return; }
            string seccion = "";
            foreach (string bruta in File.ReadAllLines(ruta))
            {
                string linea = bruta.Trim();
                if (linea.StartsWith("[") && linea.EndsWith("]")) { seccion = linea.Substring(1, linea.Length - 2); continue; }
                int igual = linea.IndexOf('=');
                if (linea.StartsWith("#") || igual < 0) { continue; }
                leidos[seccion + "\n" + linea.Substring(0, igual).Trim()] = linea.Substring(igual + 1).Trim();
            }
        }

        /// <summary>La entrada ya atada con esa seccion y clave, o una nueva leida del archivo.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase e in entradas)
            {
                if (e.Seccion == section && e.Clave == key) { return (ConfigEntry<T>)e; }
            }
            ConfigEntry<T> nueva = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (leidos.TryGetValue(section + "\n" + key, out string texto))
            {
                try { nueva.valor = (T)ConfigEntryBase.Leer(texto, typeof(T)); }
                catch (Exception) { Console.WriteLine("[Warning:   BepInEx] Valor no valido para " + section + "." + key + ": " + texto); }
            }
            entradas.Add(nueva);
            Save();
            return nueva;
        }

        /// <summary>
        /// Values read from the file but never bound are dropped when the file is rewritten, while
        /// BepInEx keeps them as orphaned entries.
        /// </summary>
        public void Save()
        {
            List<string> lineas = new List<string>();
            List<string> secciones = new List<string>();
            foreach (ConfigEntryBase e in entradas) { if (!secciones.Contains(e.Seccion)) { secciones.Add(e.Seccion); } }
            foreach (string s in secciones)
            {
                lineas.Add("[" + s + "]");
                lineas.Add("");
                foreach (ConfigEntryBase e in entradas)
                {
                    if (e.Seccion != s) { continue; }
                    lineas.Add("## " + e.Descripcion);
                    lineas.Add("# Default value: " + ConfigEntryBase.Escribir(e.PorDefecto));
                    lineas.Add(e.Clave + " = " + ConfigEntryBase.Escribir(e.BoxedValue));
                    lineas.Add("");
                }
            }
            string carpeta = Path.GetDirectoryName(ruta);
            if (!string.IsNullOrEmpty(carpeta)) { Directory.CreateDirectory(carpeta); }
            File.WriteAllLines(ruta, lineas);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Seccion, Clave, Descripcion;
        internal object PorDefecto;
        public abstract object BoxedValue { get; }

        internal static object Leer(string texto, Type tipo)
        {
            if (tipo.IsEnum) { return Enum.Parse(tipo, texto, true); }
            return Convert.ChangeType(texto, tipo, CultureInfo.InvariantCulture);
        }

        internal static string Escribir(object v) { return Convert.ToString(v, CultureInfo.InvariantCulture); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile archivo;
        internal T valor;

        internal ConfigEntry(ConfigFile archivo, string section, string key, T defaultValue, string description)
        {
            this.archivo = archivo;
            Seccion = section;
            Clave = key;
            Descripcion = description;
            PorDefecto = defaultValue;
            valor = defaultValue;
        }

        public T Value
        {
            get { return valor; }
            set { valor = value; archivo.Save(); }
        }

        public override object BoxedValue { get { return valor; } }
    }
}

// The start: plays the host's part. It builds the game's world, has the loader load the plug-ins of its
// own folder, then runs the player's typed commands, one a line, until the input ends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

static class Partida
{
    const string Uso = "usage: wait S | goto X Y Z | look X Y Z | sail SPEED S | buy | pick | drop | alt [N] | key NAME | open | close | take N | items [R] | view [R] | islands | sun day|night";

    static Transform Camara { get { return Camera.main.transform; } }

    static void Main()
    {
        Mundo.Crear();
        // BepInEx's Chainloader has no CargarCarpeta. In this stub, one call loads the plug-ins of
        // the given folder, whereas BepInEx scans its own plugins folder when the game starts.
        Chainloader.CargarCarpeta(AppContext.BaseDirectory);
        string linea;
        while ((linea = Console.ReadLine()) != null)
        {
            string[] p = linea.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) { continue; }
            Console.WriteLine("> " + linea.Trim());
            if (!Ejecutar(p)) { Console.WriteLine(Uso); }
        }
    }

    static bool Ejecutar(string[] p)
    {
        float[] n = new float[p.Length - 1];
        for (int i = 1; i < p.Length; i++)
        {
            if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i - 1]) && p[0] != "key" && p[0] != "sun") { return false; }
        }
        switch (p[0])
        {
            case "wait" when n.Length == 1:
                Fotogramas(n[0]);
                Console.WriteLine("waited " + n[0].ToString(CultureInfo.InvariantCulture) + " s (time " + Time.time.ToString("F2", CultureInfo.InvariantCulture) + ")");
                return true;
            case "goto" when n.Length == 3:
                Mundo.Jugador.position = new Vector3(n[0], n[1], n[2]) - (Camara.position - Mundo.Jugador.position);
                Motor.Fotograma();
                Console.WriteLine("you are at " + Camara.position);
                return true;
            case "look" when n.Length == 3:
                Camara.rotation = Quaternion.LookRotation(new Vector3(n[0], n[1], n[2]) - Camara.position, Vector3.up);
                Motor.Fotograma();
                Console.WriteLine("you look along " + Camara.forward);
                return true;
            case "sail" when n.Length == 2:
                Vector3 rumbo = Vector3.ProjectOnPlane(Camara.forward, Vector3.up).normalized;
                Mundo.Jugador.position = new Vector3(Mundo.Jugador.position.x, 0f, Mundo.Jugador.position.z);
                for (int i = 0; i < Cuantos(n[1]); i++)
                {
                    Mundo.Jugador.position += rumbo * n[0] * Time.deltaTime;
                    Motor.Fotograma();
                }
                Console.WriteLine("you sailed to " + Camara.position);
                return true;
            case "buy" when n.Length == 0:
                ShipItem venta = Cercano<ShipItem>(s => !s.sold);
                if (venta == null) { Console.WriteLine("nothing for sale within 3 m"); return true; }
                venta.sold = true;
                venta.OnBuy();
                venta.UpdateLookText();
                Mundo.Puntero.PickUpItem(venta);
                Motor.Fotograma();
                Console.WriteLine("you bought " + venta.name + " for " + venta.value);
                return true;
            case "pick" when n.Length == 0:
                ShipItem suelto = Cercano<ShipItem>(s => s.sold && s.held == null);
                if (suelto == null) { Console.WriteLine("nothing to pick up within 3 m"); return true; }
                Mundo.Puntero.PickUpItem(suelto);
                Motor.Fotograma();
                Console.WriteLine("you picked up " + suelto.name);
                return true;
            case "drop" when n.Length == 0:
                Mundo.Puntero.DropItem();
                Motor.Fotograma();
                Console.WriteLine("your hand is empty");
                return true;
            case "alt" when n.Length <= 1:
                Mundo.Puntero.botonAlt = true;
                Fotogramas((n.Length == 1 ? n[0] : 1) * Time.deltaTime);
                Mundo.Puntero.botonAlt = false;
                Fotogramas(0.1f);
                Console.WriteLine("alt button held and let go; in your hand: " + Nombre(Mundo.Puntero.EnMano));
                return true;
            case "key" when p.Length == 2:
                if (!Enum.TryParse(p[1], true, out KeyCode tecla) || int.TryParse(p[1], out _)) { return false; }
                // Unity's Input offers no call to press a key from code. In this stub, Pulsar
                // queues the key so that GetKeyDown reports it during the frame that the next
                // Motor.Fotograma runs.
                Input.Pulsar(tecla);
                Motor.Fotograma();
                Console.WriteLine("pressed " + tecla);
                return true;
            case "open" when n.Length == 0:
                ShipItemCrate caja = Cercano<ShipItemCrate>(c => true);
                if (caja == null) { Console.WriteLine("no crate within 3 m"); return true; }
                CrateInventoryUI.instance.Abrir(caja);
                Motor.Fotograma();
                Vector2 d = CrateInventoryUI.instance.GetCrateDimensions();
                Console.WriteLine("open: " + caja.name + ", " + d.x + " x " + d.y + " slots");
                int hueco = 0;
                foreach (ShipItem s in (caja.GetComponent<CrateInventory>()?.Contenido ?? new List<ShipItem>()).Take((int)(d.x * d.y)))
                {
                    Console.WriteLine("  slot " + hueco++ + ": " + s.name + ", scale " + s.transform.localScale);
                }
                return true;
            case "close" when n.Length == 0:
                CrateInventoryUI.instance.Cerrar();
                Motor.Fotograma();
                Console.WriteLine("closed");
                return true;
            case "take" when n.Length == 1:
                ShipItem sacado = CrateInventoryUI.instance.currentCrate != null ? CrateInventoryUI.instance.Sacar((int)n[0]) : null;
                if (sacado == null) { Console.WriteLine("no item in that slot"); return true; }
                Mundo.Puntero.PickUpItem(sacado);
                Motor.Fotograma();
                Console.WriteLine("you took " + sacado.name);
                return true;
            case "items" when n.Length <= 1:
                float radio = n.Length == 1 ? n[0] : 30f;
                ShipItem[] cerca = Cerca<ShipItem>(radio).ToArray();
                if (cerca.Length == 0) { Console.WriteLine("no items within " + radio.ToString(CultureInfo.InvariantCulture) + " m"); }
                foreach (ShipItem s in cerca)
                {
                    SaveablePrefab sp = s.GetComponent<SaveablePrefab>();
                    CrateInventory ci = s.GetComponent<CrateInventory>();
                    Console.WriteLine(s.name + " #" + (sp != null ? sp.prefabIndex : -1) + (s.sold ? " sold" : " for sale") + (s.held != null ? " held" : "")
                        + " scale " + s.transform.localScale + " at " + s.transform.position + " value " + s.value
                        + " | " + (s.lookText ?? "").Replace("\n", " / ")
                        + (ci != null && ci.Contenido != null ? " | holds: " + string.Join(", ", ci.Contenido.Select(x => x.name)) : ""));
                }
                return true;
            case "view" when n.Length <= 1:
                foreach (Renderer r in Cerca<Renderer>(n.Length == 1 ? n[0] : 30f).Where(r => r.enabled))
                {
                    Material m = r.sharedMaterial;
                    Console.WriteLine(r.name + " at " + r.transform.position + " scale " + r.transform.lossyScale + " rotation " + r.transform.eulerAngles
                        + " colour " + (m != null ? m.color.ToString() : "none"));
                }
                return true;
            case "islands" when n.Length == 0:
                foreach (string isla in Mundo.Islas)
                {
                    Console.WriteLine(isla + " at " + UnityEngine.SceneManagement.SceneManager.GetSceneByName(isla).GetRootGameObjects()[0].transform.position);
                }
                return true;
            case "sun" when p.Length == 2 && (p[1] == "day" || p[1] == "night"):
                Mundo.Sol.transform.rotation = Quaternion.Euler(p[1] == "day" ? 50f : -50f, 330f, 0f);
                Motor.Fotograma();
                Console.WriteLine("it is " + p[1]);
                return true;
        }
        return false;
    }

    static int Cuantos(float segundos) { return Mathf.RoundToInt(segundos / Time.deltaTime); }

    static void Fotogramas(float segundos)
    {
        // Frames here run only when Motor.Fotograma is called, unlike Unity, whose player loop
        // runs them on its own. The number of calls is the seconds divided by Time.deltaTime,
        // rounded.
        for (int i = 0; i < Cuantos(segundos); i++) { Motor.Fotograma(); }
    }

    static string Nombre(ShipItem s) { return s != null ? s.name : "nothing"; }

    // Lo que esta activo en una escena cargada, a menos de r metros de la camara, lo mas cerca primero.
    static IEnumerable<T> Cerca<T>(float r) where T : Component
    {
        Vector3 ojo = Camara.position;
        return Resources.FindObjectsOfTypeAll<T>()
            .Where(c => c.gameObject.activeInHierarchy && c.gameObject.scene.isLoaded && Vector3.Distance(c.transform.position, ojo) <= r)
            .OrderBy(c => Vector3.Distance(c.transform.position, ojo));
    }

    static T Cercano<T>(Func<T, bool> filtro) where T : Component
    {
        return Cerca<T>(3f).Where(filtro).FirstOrDefault();
    }
}

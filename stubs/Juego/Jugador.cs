// Stand-in for the game's player and interface types: the hand (GoPointer), notifications and the crate inventory window.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GoPointer : MonoBehaviour
{
    /// <summary>El boton alt, pulsado mientras esto sea true (lo pone el arranque).</summary>
    public bool botonAlt;
    bool antes;
    ShipItem enMano;

    public ShipItem EnMano { get { return enMano != null ? enMano : null; } }

    public void PickUpItem(ShipItem item)
    {
        if (enMano != null) { DropItem(); }
        enMano = item;
        item.held = this;
        if (item.transform.parent != null) { item.transform.parent = null; }
    }

    public void DropItem()
    {
        if (enMano != null) { enMano.held = null; }
        enMano = null;
    }

    void Update()
    {
        if (botonAlt)
        {
            if (enMano != null) { enMano.OnAltHeld(); }
            else if (!antes)
            {
                // Con la mano vacia, el objeto que toca el rayo de la camara a 3 m, una vez por pulsacion.
                Transform cam = Camera.main.transform;
                if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 3f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    for (Transform t = hit.transform; t != null; t = t.parent)
                    {
                        ShipItem s = t.GetComponent<ShipItem>();
                        if (s != null) { s.OnAltActivate(); break; }
                    }
                }
            }
        }
        antes = botonAlt;
    }
}

public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;

    void Awake() { instance = this; }

    public void ShowNotification(string text) { Console.WriteLine("[Aviso] " + text.Replace("\n", " / ")); }
}

public class CrateInventoryUI : MonoBehaviour
{
    public static CrateInventoryUI instance;
    public Mesh[] containerMeshes;
    public ShipItemCrate currentCrate;
    readonly List<CrateInventoryButton> botones = new List<CrateInventoryButton>();

    void Awake() { instance = this; }

    /// <summary>Columnas y filas de la caja abierta: el tamano propio del juego, una casilla cada 1/6 de su malla.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetCrateDimensions()
    {
        MeshFilter mf = currentCrate.GetComponent<MeshFilter>();
        Vector3 t = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds.size : Vector3.one;
        return new Vector2(Mathf.Clamp(Mathf.RoundToInt(t.x * 6f), 1, 6), Mathf.Clamp(Mathf.RoundToInt(t.z * 6f), 1, 6));
    }

    /// <summary>Abre la ventana de una caja: una casilla por objeto, hasta llenar la rejilla.</summary>
    public void Abrir(ShipItemCrate caja)
    {
        if (currentCrate != null) { Cerrar(); }
        currentCrate = caja;
        Vector2 d = GetCrateDimensions();
        List<ShipItem> dentro = caja.Inventario != null ? caja.Inventario.Contenido : new List<ShipItem>();
        for (int i = 0; i < dentro.Count && i < (int)d.x * (int)d.y; i++)
        {
            botones.Add(new CrateInventoryButton(dentro[i], caja, i, (int)d.x, (int)d.y));
        }
    }

    public void Cerrar()
    {
        foreach (CrateInventoryButton b in botones) { b.PutItemBack(); }
        botones.Clear();
        currentCrate = null;
    }

    /// <summary>Saca de la caja el objeto de una casilla (null si esta vacia).</summary>
    public ShipItem Sacar(int hueco)
    {
        CrateInventoryButton b = botones.Find(x => x.hueco == hueco);
        if (b == null) { return null; }
        botones.Remove(b);
        ShipItem s = b.Objeto;
        currentCrate.Inventario.Sacar(s);
        return s;
    }

    void Update()
    {
        foreach (CrateInventoryButton b in botones) { b.UpdateItemPos(); }
    }
}

public class CrateInventoryButton
{
    private ShipItem currentItem;
    readonly ShipItemCrate caja;
    internal readonly int hueco;
    readonly int columnas, filas;

    internal CrateInventoryButton(ShipItem item, ShipItemCrate caja, int hueco, int columnas, int filas)
    {
        currentItem = item;
        this.caja = caja;
        this.hueco = hueco;
        this.columnas = columnas;
        this.filas = filas;
    }

    internal ShipItem Objeto { get { return currentItem; } }

    /// <summary>Pone el objeto en su casilla, en una rejilla delante de la camara.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemPos()
    {
        Transform cam = Camera.main.transform;
        float x = (hueco % columnas - (columnas - 1) / 2f) * 0.2f;
        float y = ((filas - 1) / 2f - hueco / columnas) * 0.2f;
        currentItem.gameObject.SetActive(true);
        currentItem.transform.position = cam.position + cam.forward * 0.8f + cam.right * x + cam.up * y;
        currentItem.transform.rotation = cam.rotation * Quaternion.Euler(currentItem.inventoryRotationX, 0f, 0f);
        currentItem.transform.localScale = Vector3.one * currentItem.inventoryScale;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutItemBack()
    {
        caja.Inventario.Aparcar(currentItem);
    }
}

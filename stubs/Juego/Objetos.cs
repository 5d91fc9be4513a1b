// Stand-in for the game's own item types (global namespace, as in the game): items, crates, saving and the catalogue.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum TransactionCategory { TOWN, Valuables }

public static class GameState
{
    public static bool playing;
    public static bool currentlyLoading;
}

public class ShipItem : MonoBehaviour
{
    public float holdDistance, holdHeight, furniturePlaceHeight, mass, floaterHeight, inventoryScale = 1f, inventoryRotationX, amount, health;
    public int value;
    /// <summary>El nombre propio del objeto, aparte del de su GameObject.</summary>
    public new string name;
    public TransactionCategory category;
    public bool big, sold;
    public GoPointer held;
    public string lookText, description;
    public ItemRigidbody itemRigidbodyC;
    public Transform currentActualBoat;

    public virtual void OnBuy() { }
    public virtual void OnAltHeld() { }
    public virtual void OnAltActivate() { }
    public virtual void OnLoad() { }
    public virtual void ExtraLateUpdate() { }

    // Su nombre, y su precio mientras no se ha vendido.
    public virtual void UpdateLookText() { lookText = sold ? name : name + "\n" + value + " gold"; }

    void Start()
    {
        itemRigidbodyC = new GameObject(name + " rigidbody").AddComponent<ItemRigidbody>();
        itemRigidbodyC.item = this;
        UpdateLookText();
    }

    void LateUpdate()
    {
        // En la mano, delante de quien lo lleva.
        if (held != null)
        {
            Transform mano = held.transform;
            transform.position = mano.position + mano.forward * holdDistance + Vector3.up * holdHeight;
            transform.rotation = mano.rotation;
        }
        ExtraLateUpdate();
    }

    public void DestroyItem()
    {
        SaveablePrefab s = GetComponent<SaveablePrefab>();
        if (s != null) { s.Unregister(); }
        if (itemRigidbodyC != null) { Destroy(itemRigidbodyC.gameObject); }
        Destroy(gameObject);
    }
}

public class ShipItemCrate : ShipItem
{
#pragma warning disable CS0169 // the plug-in sets it through reflection
    private GameObject containedPrefab;
#pragma warning restore CS0169
    private CrateInventory crateInventory;

    internal CrateInventory Inventario { get { return crateInventory != null ? crateInventory : GetComponent<CrateInventory>(); } }

    public override void OnLoad()
    {
        base.OnLoad();
        crateInventory = GetComponent<CrateInventory>();
    }
}

public class CrateInventory : MonoBehaviour
{
    private List<ShipItem> containedItems;

    void Awake() { containedItems = new List<ShipItem>(); }

    public List<ShipItem> Contenido { get { return containedItems; } }

    public void InsertItem(ShipItem item)
    {
        if (!containedItems.Contains(item)) { containedItems.Add(item); }
        Aparcar(item);
    }

    // Guardado dentro de la caja, inactivo.
    internal void Aparcar(ShipItem item)
    {
        if (item.held != null) { item.held.DropItem(); }
        item.transform.parent = transform;
        item.transform.localPosition = Vector3.zero;
        item.gameObject.SetActive(false);
    }

    internal void Sacar(ShipItem item)
    {
        containedItems.Remove(item);
        item.transform.parent = null;
        item.gameObject.SetActive(true);
    }
}

public class ItemRigidbody : MonoBehaviour
{
    internal ShipItem item;

    public CrateInventory GetCurrentInventorySlot()
    {
        if (item == null || item.transform.parent == null) { return null; }
        CrateInventory c = item.transform.parent.GetComponent<CrateInventory>();
        return c != null && c.Contenido != null && c.Contenido.Contains(item) ? c : null;
    }
}

public class SaveablePrefab : MonoBehaviour
{
    /// <summary>La lista de objetos que el juego guarda con la partida.</summary>
    internal static readonly List<SaveablePrefab> guardados = new List<SaveablePrefab>();
    public int prefabIndex;

    public void RegisterToSave() { if (!guardados.Contains(this)) { guardados.Add(this); } }
    public void Unregister() { guardados.Remove(this); }
}

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory;
    /// <summary>El indice de objetos del juego, por numero de prefab.</summary>
    readonly Dictionary<int, ShipItem> shipItems = new Dictionary<int, ShipItem>();

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { PopulateShipItems(); }

    private void PopulateShipItems()
    {
        shipItems.Clear();
        for (int i = 0; i < directory.Length; i++)
        {
            ShipItem s = directory[i] != null ? directory[i].GetComponent<ShipItem>() : null;
            if (s != null) { shipItems[i] = s; }
        }
        Debug.Log("PrefabsDirectory: " + shipItems.Count + " objetos en el indice");
    }
}

public class Good : MonoBehaviour
{
    public int missionIndex;
}

public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    ShipItem enVenta;

    // Siempre una copia sin vender a la venta en el puesto; al venderse, otra.
    void Update()
    {
        if (itemPrefab == null || (enVenta != null && !enVenta.sold)) { return; }
        if (enVenta != null && enVenta.transform.parent == transform) { enVenta.transform.parent = null; }
        enVenta = Instantiate(itemPrefab, transform).GetComponent<ShipItem>();
        enVenta.transform.localPosition = Vector3.zero;
    }
}

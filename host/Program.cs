// Example host: does what BepInEx does for the plug-in (config folder, a GameObject holding the
// Plugin, Awake), then drives a few game stand-in methods so the patches run, and unloads it.
using System.IO;
using UnityEngine;
using ValheimPureQoLModPack;

BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "pureqol-host");
Directory.CreateDirectory(BepInEx.Paths.ConfigPath);

var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
var inventory = player.GetInventory();
foreach (var (name, x) in new[] { ("$item_wood", 5), ("$item_stone", 2), ("$item_wood", 0) })
    inventory.AddItem(new ItemDrop.ItemData { m_shared = { m_name = name, m_maxStackSize = 50 }, m_stack = 10 }, new Vector2i(x, 1));

// Open the inventory and press the sort key for one frame.
var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
InventoryGui.instance = gui;
gui.Show(null);
Input.Pressed.Add(Plugin.SortKey.Value);
gui.Update();
MonoBehaviour.RunCoroutines(); // the frame's coroutine step, as the engine's loop runs it
Input.Pressed.Clear();
foreach (var item in inventory.GetAllItems())
    System.Console.WriteLine($"{item.m_shared.m_name} x{item.m_stack} at {item.m_gridPos.x},{item.m_gridPos.y}");

// One camera frame: the zoom limits follow the ZoomOut settings.
var camera = new GameObject("Camera").AddComponent<GameCamera>();
camera.UpdateCamera(Time.deltaTime);
System.Console.WriteLine($"Camera zoom limit {camera.m_maxDistance}, on a boat {camera.m_maxDistanceBoat}");

UnityEngine.Object.Destroy(plugin);
System.Console.WriteLine("Unloaded.");

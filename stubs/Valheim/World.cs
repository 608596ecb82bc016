// Stand-in for a running game world, which can't be had here: what the start and the tests set up
// before the plug-in loads (a local player who is alive and holds the Spirit Caller staff, another
// player, the HUD, the small minimap, the time of day, the camera, chat, the UI's selection) and
// the prefabs they spawn from.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class World {
    public const long LocalPlayerID = 1001;
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    public static Player Other;
    public static ItemDrop.ItemData Staff;
    static readonly List<GameObject> s_roots = new List<GameObject>();

    /// <summary>Destroys the previous world, if any, and builds a new one.</summary>
    public static void Create() {
        foreach (GameObject root in s_roots) Object.Destroy(root);
        foreach (Character character in Character.GetAllCharacters()) Object.Destroy(character.gameObject);
        s_roots.Clear();
        Engine.Flush();
        Console.m_visible = TextInput.m_visible = Menu.m_visible = InventoryGui.m_visible = StoreGui.m_visible = false;
        GameObject prefabs = Root(new GameObject("Prefabs"));
        // Prefabs sit under an inactive root, so they don't wake until instantiated.
        prefabs.SetActive(false);
        foreach (string name in new[] { "Boar_spiritcaller", "Wolf_spiritcaller", "Bjorn_spiritcaller", "Moose_spiritcaller", "Greydwarf" }) {
            GameObject prefab = Prefab(name, prefabs, typeof(Character), typeof(ZNetView), typeof(Rigidbody), typeof(Collider));
            prefab.GetComponent<Character>().m_faction = name == "Greydwarf" ? Character.Faction.ForestMonsters : Character.Faction.Players;
            Prefabs[name] = prefab;
        }
        GameObject spawn = Prefab("staff_SpiritCaller_spawn", prefabs, typeof(SpawnAbility));
        SpawnAbility ability = spawn.GetComponent<SpawnAbility>();
        ability.m_spawnPrefab = new[] { "Wolf_spiritcaller", "Moose_spiritcaller", "Boar_spiritcaller", "Bjorn_spiritcaller" }.Select(n => Prefabs[n]).ToArray();
        ability.m_maxSpawned = 1;
        ability.m_maxSummonReached = "You can't summon more of this spirit.";
        Staff = new ItemDrop.ItemData { m_dropPrefab = Prefab("StaffSpiritCaller", prefabs) };
        Staff.m_shared.m_name = "Spirit Caller staff";
        Staff.m_shared.m_attackSpawn = spawn;

        Player.m_localPlayer = NewPlayer("Local player", LocalPlayerID);
        Other = NewPlayer("Other player", 2002);
        Hud hud = Root(new GameObject("Hud", typeof(Hud))).GetComponent<Hud>();
        hud.m_rootObject = new GameObject("HudRoot");
        hud.m_rootObject.transform.SetParent(hud.transform, false);
        NewMinimap();
        EnvMan env = Root(new GameObject("EnvMan", typeof(EnvMan))).GetComponent<EnvMan>();
        env.SetDayFraction(0.75f);
        Root(new GameObject("Main Camera", typeof(GameCamera)));
        Root(new GameObject("Chat", typeof(Chat)));
        EventSystem events = Root(new GameObject("EventSystem", typeof(EventSystem))).GetComponent<EventSystem>();
        GameObject button = new GameObject("Inventory craft button", typeof(RectTransform), typeof(Image));
        button.transform.SetParent(hud.m_rootObject.transform, false);
        events.SetSelectedGameObject(button);
    }

    static GameObject Prefab(string name, GameObject root, params System.Type[] types) {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(root.transform, false);
        foreach (System.Type type in types) prefab.AddComponent(type);
        return prefab;
    }

    static GameObject Root(GameObject obj) { s_roots.Add(obj); return obj; }

    public static Player NewPlayer(string name, long id) {
        Player player = Root(new GameObject(name, typeof(Player), typeof(PlayerController), typeof(ZNetView), typeof(Rigidbody), typeof(Collider))).GetComponent<Player>();
        player.m_playerID = id;
        player.m_rightItem = Staff;
        return player;
    }

    /// <summary>Replaces the minimap (the old one and what hangs on it go) with a new one whose
    /// small map shows.</summary>
    public static void NewMinimap() {
        if (Minimap.instance) Object.Destroy(Minimap.instance.gameObject);
        Minimap map = Root(new GameObject("Minimap", typeof(Minimap))).GetComponent<Minimap>();
        map.m_smallRoot = new GameObject("small", typeof(RectTransform));
        map.m_smallRoot.transform.SetParent(map.transform, false);
        map.m_mapImageSmall = new GameObject("map", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        map.m_mapImageSmall.transform.SetParent(map.m_smallRoot.transform, false);
        map.m_biomeNameSmall = new GameObject("biome", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        map.m_biomeNameSmall.transform.SetParent(map.m_smallRoot.transform, false);
        map.m_biomeNameSmall.font = new TMP_FontAsset { name = "Norse" };
        map.m_biomeNameSmall.fontSharedMaterial = new Material { name = "Norse outline" };
    }

    /// <summary>Runs the game for the given time, a frame at a time.</summary>
    public static void Run(float seconds) {
        for (float t = 0f; t < seconds - 0.0001f; t += Time.deltaTime) Engine.Frame();
    }

    /// <summary>Presses a key or button for one frame.</summary>
    public static void Key(string name) {
        Input.Press(name);
        Engine.Frame();
        Input.Release(name);
    }
}

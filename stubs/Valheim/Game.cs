// Stand-in for the game's own classes (Valheim), which can't be had here: the players and their
// food, characters and factions, input, the cursor, the Spirit Caller's spawn ability, the minimap,
// time of day and the visibility of the game's menus. Methods that the plug-in patches are built
// optimised and never inlined, so that its transpilers and prefixes find them as they expect.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Simulates a small slice of the game's runtime. Characters register in a shared list while alive,
/// and the local player's foods lose benefits on a once-a-second tick. Input and the cursor are
/// gated by menu visibility flags and by an input delay. Pressing Attack with the staff
/// instantiates a spawn ability whose coroutine summons creatures onto the caster's faction.
/// Spawned copies are counted by hashing their prefab name: the "(Clone)" suffix is stripped, so
/// the ZNetView record's hash matches the prefab name's hash. The day fraction is derived from
/// elapsed time and an offset set by SetDayFraction.
/// </summary>
public static class StringExtensionMethods {
    /// <summary>A hash that is the same on every run (FNV-1a), unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text) {
        unchecked {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class Character : MonoBehaviour {
    public enum Faction { Players, ForestMonsters }
    static readonly List<Character> s_characters = new List<Character>();
    public Faction m_faction;
    public float m_health = 100f;
    public bool m_pvp;
    void Awake() { s_characters.Add(this); }
    void OnDestroy() { s_characters.Remove(this); }
    public static List<Character> GetAllCharacters() { return s_characters; }
    public bool IsDead() { return m_health <= 0f; }
    public bool IsPlayer() { return this is Player; }
    public bool IsPVPEnabled() { return m_pvp; }
    public Collider GetCollider() { return GetComponent<Collider>(); }
}

public class BaseAI : MonoBehaviour {
    /// <summary>Characters of different factions are enemies.</summary>
    public static bool IsEnemy(Character a, Character b) { return a.m_faction != b.m_faction; }
}

public class Player : Character {
    public class Food {
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    public long m_playerID;
    public ItemDrop.ItemData m_rightItem;
    public readonly List<Food> m_foods = new List<Food>();
    float m_foodUpdateTimer;

    public long GetPlayerID() { return m_playerID; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool silent = false) {
        // This stub only writes the message to the console. The game shows it to the local player
        // through the message HUD.
        System.Console.WriteLine("Message (" + type + ") to " + name + ": " + msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return !IsDead() && !Menu.AnyOpen(); }

    /// <summary>Attacking with the Spirit Caller staff starts its spawn ability.</summary>
    public void StartAttack() {
        if (m_rightItem == null || !m_rightItem.m_shared.m_attackSpawn) return;
        UnityEngine.Object.Instantiate(m_rightItem.m_shared.m_attackSpawn, transform.position, Quaternion.identity).GetComponent<SpawnAbility>().Setup(this, m_rightItem);
    }

    public void EatFood(ItemDrop.ItemData item) {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        m_foods.Add(new Food { m_item = item, m_time = shared.m_foodBurnTime, m_health = shared.m_food, m_stamina = shared.m_foodStamina, m_eitr = shared.m_foodEitr });
        UpdateFood(0f, true);
    }

    void FixedUpdate() { UpdateFood(Time.fixedDeltaTime, false); }

    /// <summary>The food tick: once a second (or at once when forced) each food's timer runs down
    /// by the time passed, its benefits fall along the decay curve, and spent food goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateFood(float dt, bool forceUpdate) {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        float elapsed = m_foodUpdateTimer;
        m_foodUpdateTimer = 0f;
        foreach (Food food in m_foods) {
            food.m_time -= elapsed;
            float factor = Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime);
            factor = Mathf.Pow(factor, 0.3f);
            food.m_health = food.m_item.m_shared.m_food * factor;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * factor;
            food.m_eitr = food.m_item.m_shared.m_foodEitr * factor;
        }
        m_foods.RemoveAll(food => food.m_time <= 0f);
    }
}

public class PlayerController : MonoBehaviour {
    static float m_inputDelay;
    public static void SetTakeInputDelay(float delay) { m_inputDelay = delay; }

    void FixedUpdate() {
        Player player = GetComponent<Player>();
        if (player != Player.m_localPlayer) return;
        m_inputDelay -= Time.fixedDeltaTime;
        if (TakeInput(false) && ZInput.GetButtonDown("Attack")) player.StartAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput(bool look) { return m_inputDelay <= 0f && GetComponent<Player>().TakeInput(); }
}

public class GameCamera : MonoBehaviour {
    void Update() { UpdateMouseCapture(); }

    /// <summary>The cursor is locked while playing and free over a menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture() {
        bool playing = Player.m_localPlayer && !Menu.AnyOpen();
        ZCursor.LockState = playing ? CursorLockMode.Locked : CursorLockMode.None;
        ZCursor.visible = !playing;
    }
}

public static class ZCursor {
    public static CursorLockMode LockState;
    public static bool visible = true;
    public static void Show() { visible = true; }
}

/// <summary>The game's input, read from the device input by name: keys by KeyCode name, buttons
/// by their own name (Attack), mouse buttons as Mouse0..Mouse2, sticks, triggers and the mouse as
/// axes.</summary>
public static class ZInput {
    static int s_ignoreMouseUntil = -1;
    static bool Mouse(string name) { return Time.frameCount > s_ignoreMouseUntil && Input.GetKey(name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButton(string name) { return Input.GetKey(name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonDown(string name) { return Input.GetKeyDown(name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonUp(string name) { return Input.GetKeyUp(name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButton(int button) { return Mouse("Mouse" + button); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButtonDown(int button) { return Mouse("Mouse" + button) && Input.GetKeyDown("Mouse" + button); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButtonUp(int button) { return Time.frameCount > s_ignoreMouseUntil && Input.GetKeyUp("Mouse" + button); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key.ToString()); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key.ToString()); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyUp(KeyCode key, bool logWarning = true) { return Input.GetKeyUp(key.ToString()); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLeftStickX(bool smooth = true) { return Input.GetAxis("JoyLeftStickX"); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLeftStickY(bool smooth = true) { return Input.GetAxis("JoyLeftStickY"); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRightStickX(bool smooth = true) { return Input.GetAxis("JoyRightStickX"); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRightStickY(bool smooth = true) { return Input.GetAxis("JoyRightStickY"); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetMouseScrollWheel() { return Input.GetAxis("MouseScrollWheel"); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLTrigger() { return Input.GetAxis("JoyLTrigger"); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRTrigger() { return Input.GetAxis("JoyRTrigger"); }
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetMouseDelta() { return new Vector2(Input.GetAxis("MouseX"), Input.GetAxis("MouseY")); }
    /// <summary>Mouse buttons can't be bound as keys.</summary>
    public static bool IsKeyCodeValid(KeyCode key) { return key != KeyCode.None && (key < KeyCode.Mouse0 || key > KeyCode.Mouse6); }
    public static void IgnoreMouseInputForFrames(int frames) { s_ignoreMouseUntil = Time.frameCount + frames; }
}

public class ZDO {
    readonly int m_prefab;
    public ZDO(int prefab) { m_prefab = prefab; }
    public int GetPrefab() { return m_prefab; }
}

public class ZNetView : MonoBehaviour {
    ZDO m_zdo;
    /// <summary>The object's network record holds the hash of the prefab it was made from.</summary>
    void Awake() { m_zdo = new ZDO(gameObject.name.Replace("(Clone)", "").GetStableHashCode()); }
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ItemDrop : MonoBehaviour {
    public class ItemData {
        public class SharedData {
            public string m_name;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public GameObject m_attackSpawn;
        }
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
    }
}

public class MessageHud : MonoBehaviour {
    public enum MessageType { TopLeft, Center }
}

public class EffectList {
    public GameObject[] m_effectPrefabs = new GameObject[0];
    public GameObject[] Create(Vector3 position, Quaternion rotation) {
        return m_effectPrefabs.Select(prefab => UnityEngine.Object.Instantiate(prefab, position, rotation)).ToArray();
    }
}

public class SpawnSystem : MonoBehaviour {
    /// <summary>Counts the live characters made from the prefab (range 0: anywhere).</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly, bool procreationOnly) {
        int hash = prefab.name.GetStableHashCode();
        return Character.GetAllCharacters().Count(c => !c.IsDead() && c.GetComponent<ZNetView>().GetZDO().GetPrefab() == hash);
    }
}

public class SpawnAbility : MonoBehaviour {
    public GameObject[] m_spawnPrefab;
    public int m_minToSpawn = 1, m_maxToSpawn = 1, m_maxSpawned;
    public string m_maxSummonReached;
    public EffectList m_preSpawnEffects = new EffectList(), m_spawnEffects = new EffectList();
    public float m_spawnDelay;
    Character m_owner;
    ItemDrop.ItemData m_weapon;

    public void Setup(Character owner, ItemDrop.ItemData item) {
        m_owner = owner;
        m_weapon = item;
        StartCoroutine(Spawn());
    }

    /// <summary>Summons m_minToSpawn to m_maxToSpawn creatures, each a random pick of
    /// m_spawnPrefab, a frame after its pre-spawn effects, one step apart and on the caster's side.
    /// The ability is gone when the cast ends.</summary>
    IEnumerator Spawn() {
        Character owner = m_owner;
        int toSpawn = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        int spawned = 0;
        Vector3 targetPosition = owner.transform.position;
        while (toSpawn-- > 0) {
            m_preSpawnEffects.Create(targetPosition, Quaternion.identity);
            float x = targetPosition.x + spawned;
            float y = targetPosition.y;
            float z = targetPosition.z;
            GameObject prefab = m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)];
            yield return null;
            GameObject created = UnityEngine.Object.Instantiate(prefab, new Vector3(x, y, z), Quaternion.identity);
            created.GetComponent<Character>().m_faction = owner.m_faction;
            spawned++;
            m_spawnEffects.Create(created.transform.position, Quaternion.identity);
            if (m_spawnDelay > 0f) yield return new WaitForSeconds(m_spawnDelay);
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class EnvMan : MonoBehaviour {
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;
    double m_start;
    void Awake() { instance = this; }
    public float GetDayFraction() { return (float)((m_start + Time.time) / m_dayLengthSec % 1.0); }
    public void SetDayFraction(float fraction) { m_start = fraction * m_dayLengthSec - Time.time; }
}

public class Hud : MonoBehaviour {
    public static Hud instance;
    public GameObject m_rootObject;
    void Awake() { instance = this; }
    public bool IsVisible() { return m_rootObject.activeSelf; }
}

public class Minimap : MonoBehaviour {
    public static Minimap instance;
    public GameObject m_smallRoot;
    public UnityEngine.UI.Image m_mapImageSmall;
    public TextMeshProUGUI m_biomeNameSmall;
    public bool m_largeMapOpen;
    void Awake() { instance = this; }
    public static bool IsOpen() { return instance && instance.m_largeMapOpen; }
}

public class Chat : MonoBehaviour {
    public static Chat instance;
    public bool m_focus;
    void Awake() { instance = this; }
    public bool HasFocus() { return m_focus; }
}

/// <summary>A game panel whose visibility the start sets.</summary>
public class GamePanel<T> : MonoBehaviour {
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public class Console : GamePanel<Console> { }
public class TextInput : GamePanel<TextInput> { }
public class InventoryGui : GamePanel<InventoryGui> { }
public class StoreGui : GamePanel<StoreGui> { }

public class Menu : GamePanel<Menu> {
    /// <summary>Whether any menu, text field or the large map has the player's attention.</summary>
    public static bool AnyOpen() {
        return Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible()
            || Minimap.IsOpen() || (Chat.instance && Chat.instance.HasFocus());
    }
}

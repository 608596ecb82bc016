/*
 * Loads a set of quality-of-life features, runs their setup and physics-step ticks inside
 * exception guards, and draws an in-game IMGUI window for toggling them and rebinding the menu
 * key. The plugin owns the feature list and shares it with SettingsMenu, which calls back into
 * SaveSettings to write the config after each change. OrderedSummonsFeature patches the Spirit
 * Caller staff's spawn coroutine with Harmony, so a single-spawn cast takes the next creature of a
 * saved per-character cycle instead of a random one. The cycle advances only once the spawned
 * creature passes checks. The ready flag keeps Update, FixedUpdate and OnGUI idle until Awake has
 * finished and after teardown begins.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// BepInEx will not load this plugin alongside either listed plugin id, and the negative
    /// execution order makes Unity run this component before default-order scripts.
    /// </summary>
    [BepInIncompatibility("local.spiritcaller.passthrough")]
    [BepInIncompatibility("local.food.fullduration")]
    [BepInPlugin(Id, "PelvaBex", "0.3.1")]
    [DefaultExecutionOrder(-10000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "galnenor.qol";
        /// <summary>
        /// Its order sets the order of initialization, ticks, menu rows and disposal; SettingsMenu
        /// holds the same list by reference.
        /// </summary>
        readonly List<QolFeature> features = new List<QolFeature>();
        ConfigEntry<KeyCode> menuKey;
        SettingsMenu menu;
        InputGuard input;
        /// <summary>
        /// Set only at the end of Awake and cleared first in OnDisable.
        /// </summary>
        bool ready;

        void Awake()
        {
            // Automatic saving is off, so binding entries or changing values does not write the
            // file; SaveSettings writes it once after setup and after each menu change.
            Config.SaveOnConfigSet = false;
            menuKey = Config.Bind("Menu", "Hotkey", KeyCode.F8,
                new ConfigDescription("Keyboard key for the PelvaBex menu. Also changeable in-game. Default F8."));
            // None can never be pressed and Escape already closes the open menu, so either is
            // replaced with F8.
            if (menuKey.Value == KeyCode.None || menuKey.Value == KeyCode.Escape)
            {
                menuKey.Value = KeyCode.F8;
            }

            features.Add(new SpiritCollisionFeature(Config));
            features.Add(new FullFoodFeature(Config));
            features.Add(new MinimapClockFeature(Config));
            features.Add(new OrderedSummonsFeature(Config, message => Logger.LogWarning(message)));

            // A feature whose Initialize throws is marked failed and logged, while the remaining
            // features still initialize and the plugin still loads.
            foreach (QolFeature feature in features)
            {
                try { feature.Initialize(); }
                catch (Exception exception) { feature.Fail(exception); Logger.LogError(feature.Title + ": " + exception); }
            }

            // If building the input guard or the menu throws, any guard already created is
            // disposed and menu stays null, so Update and OnGUI skip it while features keep
            // ticking.
            try
            {
                input = new InputGuard();
                input.Install();
                menu = new SettingsMenu(features, menuKey, SaveSettings, input);
            }
            catch (Exception exception)
            {
                if (input != null) input.Dispose();
                Logger.LogError("Menu input protection could not initialize; menu disabled. Features remain configurable in " + Id + ".cfg. " + exception);
            }
            ready = true;
            // Writes the file once so newly bound entries, including a hotkey reset above, reach
            // disk.
            SaveSettings();
            Logger.LogInfo("PelvaBex ready. F8 by default opens settings in-game. Collision requires matching settings on every client and dedicated server; food is personal.");
        }

        /// <summary>
        /// Returns the status text the menu shows; a failed save is logged and reported, but values
        /// already changed in memory stay in effect.
        /// </summary>
        string SaveSettings()
        {
            try
            {
                Config.Save();
                return "Saved. Food changes apply on the next normal food tick.";
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Settings active but could not save: " + exception.Message);
                return "Active, but could not save settings: " + exception.Message;
            }
        }

        void Update() { if (ready && menu != null) menu.Update(); }

        /// <summary>
        /// A feature that throws during its tick is passed to Fail and logged, and the rest of the
        /// list still ticks in the same step.
        /// </summary>
        void FixedUpdate()
        {
            if (!ready) return;
            foreach (QolFeature feature in features)
            {
                try { feature.Tick(); }
                catch (Exception exception) { feature.Fail(exception); Logger.LogError(feature.Title + " stopped safely: " + exception); }
            }
        }

        void OnGUI() { if (ready && menu != null) menu.Draw(); }

        /// <summary>
        /// ready is cleared first so no frame callback touches disposed objects, then the menu, the
        /// input guard and each feature are torn down in that order.
        /// </summary>
        void OnDisable()
        {
            ready = false;
            if (menu != null) menu.Dispose();
            if (input != null) input.Dispose();
            foreach (QolFeature feature in features) feature.Dispose();
        }

        /// <summary>
        /// Runs the same teardown again when the component is destroyed.
        /// </summary>
        void OnDestroy() { OnDisable(); }
    }

    /// <summary>
    /// Update decides each frame whether the window is open from guarded input, and Draw renders it
    /// during OnGUI with one toggle button per feature plus a hotkey rebind button.
    /// </summary>
    sealed class SettingsMenu : IDisposable
    {
        readonly List<QolFeature> features;
        readonly ConfigEntry<KeyCode> hotkey;
        readonly Func<string> save;
        readonly InputGuard input;
        bool open;
        /// <summary>
        /// True while waiting for the next key to become the new hotkey; Update then ignores keys
        /// so Draw can read the raw GUI event.
        /// </summary>
        bool capturing;
        /// <summary>
        /// Local player at the moment the menu opened; a missing or different local player later
        /// closes it.
        /// </summary>
        Player menuPlayer;
        Rect window;
        Vector2 scroll;
        string status = "Changes save automatically. The world keeps running.";
        GUIStyle windowStyle;
        GUIStyle labelStyle;
        GUIStyle titleStyle;
        GUIStyle buttonStyle;
        Texture2D background;
        readonly UiShield shield = new UiShield();

        public SettingsMenu(List<QolFeature> features, ConfigEntry<KeyCode> hotkey, Func<string> save, InputGuard input)
        {
            this.features = features;
            this.hotkey = hotkey;
            this.save = save;
            this.input = input;
        }

        /// <summary>
        /// Refreshes the input guard, mirrors its blocking state onto the shield, then applies
        /// close rules before open rules.
        /// </summary>
        public void Update()
        {
            input.Update();
            shield.SetActive(input.Blocking);
            Player player = Player.m_localPlayer;
            // This check comes first, so a lost local player, a different local player or death
            // closes the menu even during key capture.
            if (open && (player == null || player != menuPlayer || player.IsDead())) { Close(); return; }
            if (capturing) return;
            if (open && input.KeyDown(KeyCode.Escape)) { Close(); return; }
            if (!input.KeyDown(hotkey.Value)) return;
            if (open) { Close(); return; }
            // Opening is refused while the player is dead or another game interface (console, text
            // input, pause menu, inventory, store, map or focused chat) is showing.
            if (player == null || player.IsDead() || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                return;
            }
            open = true;
            menuPlayer = player;
            // The window is at most 640 by 480, shrunk to leave a 12-pixel margin on small
            // screens, and centred; on 1920x1080 it is 640 by 480 at (640, 300).
            window = new Rect((Screen.width - Math.Min(640, Screen.width - 24)) / 2f, Math.Max(12f, (Screen.height - 480) / 2f), Math.Min(640, Screen.width - 24), Math.Min(480, Screen.height - 24));
            input.SetOpen(true, hotkey.Value);
            shield.SetActive(true);
        }

        /// <summary>
        /// Releases the input guard along with clearing both flags, so input stops being held for
        /// the menu.
        /// </summary>
        void Close() { open = false; capturing = false; input.SetOpen(false, hotkey.Value); }

        /// <summary>
        /// Called for every IMGUI event while open; during capture it consumes the first real
        /// key-down, then dims the whole screen and draws the window.
        /// </summary>
        public void Draw()
        {
            if (!open) return;
            EnsureStyles();
            Event current = Event.current;
            // Escape cancels capture, and a key accepted by ZInput becomes the hotkey and is saved
            // at once; a rejected key keeps capture on, and the event is consumed in each case.
            if (capturing && current.type == EventType.KeyDown && current.keyCode != KeyCode.None)
            {
                if (current.keyCode == KeyCode.Escape) { capturing = false; status = "Key change cancelled."; }
                else if (ZInput.IsKeyCodeValid(current.keyCode)) { hotkey.Value = current.keyCode; capturing = false; status = save(); }
                current.Use();
            }
            Color oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.5f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = oldColor;
            // Size and position are recomputed every call so a resolution change or a drag keeps
            // the window on screen; Math.Max keeps the clamp range valid when the screen is
            // smaller than the window.
            window.width = Math.Min(640, Screen.width - 24);
            window.height = Math.Min(480, Screen.height - 24);
            window.x = Mathf.Clamp(window.x, 0f, Math.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Math.Max(0f, Screen.height - window.height));
            // GUI.Window returns the dragged rectangle, which is kept for the next call.
            window = GUI.Window(194732, window, DrawWindow, "PelvaBex", windowStyle);
        }

        /// <summary>
        /// Content sits inside 18-pixel side margins below a 36-pixel title band, and the top 30
        /// pixels act as the drag handle.
        /// </summary>
        void DrawWindow(int id)
        {
            GUILayout.BeginArea(new Rect(18f, 36f, window.width - 36f, window.height - 50f));
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label("Choose what to enable", titleStyle);
            foreach (QolFeature feature in features)
            {
                GUILayout.Space(12f);
                bool oldEnabled = GUI.enabled;
                // An unavailable feature gets a disabled button and its status text is shown under
                // the description.
                GUI.enabled = feature.Available;
                string label = (feature.Enabled ? "ON   " : "OFF   ") + feature.Title;
                if (GUILayout.Button(label, buttonStyle, GUILayout.MinHeight(38f)))
                {
                    // A toggle that throws marks the feature failed instead of letting the
                    // exception escape OnGUI.
                    try { feature.SetEnabled(!feature.Enabled); status = save(); }
                    catch (Exception exception) { feature.Fail(exception); status = "Could not change this feature: " + exception.Message; }
                }
                GUI.enabled = oldEnabled;
                GUILayout.Label(feature.Description, labelStyle);
                if (!feature.Available) GUILayout.Label(feature.Status, labelStyle);
            }
            GUILayout.Space(18f);
            GUILayout.BeginHorizontal();
            string keyLabel = capturing ? "Press a key (Esc cancels)" : "Menu key: " + hotkey.Value + "  / Change";
            // The same button starts and stops capture, so a second click cancels it.
            if (GUILayout.Button(keyLabel, buttonStyle, GUILayout.MinHeight(34f))) capturing = !capturing;
            if (GUILayout.Button("Close", buttonStyle, GUILayout.Width(100f), GUILayout.MinHeight(34f))) Close();
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
            GUILayout.Label(status, labelStyle);
            GUILayout.Label("Close with " + hotkey.Value + " or Esc. This menu does not pause the world.", labelStyle);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            GUI.DragWindow(new Rect(0f, 0f, window.width, 30f));
        }

        /// <summary>
        /// Styles are built lazily on the first Draw because GUI.skin is only usable inside OnGUI;
        /// the windowStyle null check makes this run once.
        /// </summary>
        void EnsureStyles()
        {
            if (windowStyle != null) return;
            // A 1x1 dark, nearly opaque texture stretched as the window background; Dispose
            // destroys it.
            background = new Texture2D(1, 1);
            background.SetPixel(0, 0, new Color(0.08f, 0.1f, 0.13f, 0.98f));
            background.Apply();
            windowStyle = new GUIStyle(GUI.skin.window) { fontSize = 22 };
            windowStyle.normal.background = background;
            windowStyle.normal.textColor = Color.white;
            windowStyle.onNormal.background = background;
            windowStyle.onNormal.textColor = Color.white;
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
            labelStyle.normal.textColor = new Color(0.9f, 0.92f, 0.95f);
            titleStyle = new GUIStyle(labelStyle) { fontSize = 19, fontStyle = FontStyle.Bold };
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 17, wordWrap = true };
        }

        /// <summary>
        /// Closing first releases the input guard's menu state before the texture and shield are
        /// torn down.
        /// </summary>
        public void Dispose()
        {
            if (open) Close();
            if (background) UnityEngine.Object.Destroy(background);
            shield.Dispose();
        }
    }

    /// <summary>
    /// Replaces the random prefab pick in the staff's spawn coroutine with the caster's next cycle
    /// entry; Select, Create and Commit are called from the patched coroutine in that order for
    /// each cast.
    /// </summary>
    sealed class OrderedSummonsFeature : QolFeature
    {
        /// <summary>
        /// The state is seeded from the saved entry once, and the entry is written back after each
        /// committed spawn.
        /// </summary>
        sealed class Cursor
        {
            public ConfigEntry<int> Saved;
            public SummonCycleState State;
        }

        /// <summary>
        /// Carries a cast from Select through Create to Commit: the caster id, the chosen cycle
        /// index and the object Create instantiated.
        /// </summary>
        sealed class Ticket
        {
            public long Caster;
            public int SelectedIndex;
            public GameObject Created;
        }

        /// <summary>
        /// Private SpawnAbility fields read by reflection; Initialize refuses to patch if either is
        /// missing.
        /// </summary>
        static readonly FieldInfo Owner = AccessTools.Field(typeof(SpawnAbility), "m_owner");
        static readonly FieldInfo Weapon = AccessTools.Field(typeof(SpawnAbility), "m_weapon");
        /// <summary>
        /// The injected calls are static, so they reach the live feature through this field; OnStop
        /// clears it only if it still points here.
        /// </summary>
        static OrderedSummonsFeature instance;
        readonly ConfigFile config;
        readonly Action<string> warn;
        Harmony harmony;
        readonly Dictionary<long, Cursor> cursors = new Dictionary<long, Cursor>();
        /// <summary>
        /// Keyed by the SpawnAbility component; entries for destroyed components are pruned every
        /// tick and before each selection.
        /// </summary>
        readonly Dictionary<SpawnAbility, Ticket> tickets = new Dictionary<SpawnAbility, Ticket>();
        /// <summary>
        /// Scratch list that lets pruning collect keys first and remove them after iterating, so
        /// the dictionary is not changed mid-enumeration.
        /// </summary>
        readonly List<SpawnAbility> expired = new List<SpawnAbility>();

        public OrderedSummonsFeature(ConfigFile config, Action<string> warn)
            : base(config, "OrderedSpiritSummons", "Ordered Spirit Caller summons",
                "Personal cast order: boar > wolf > bear > moose. Advances after a successful spawn; native caps/costs stay normal. Saves per character. In-flight casts finish their selected mode.")
        {
            this.config = config;
            this.warn = warn;
        }

        /// <summary>
        /// Throwing lets the plugin mark the feature failed and leaves the game unpatched.
        /// </summary>
        public override void Initialize()
        {
            instance = this;
            if (Owner == null || Weapon == null) throw new MissingFieldException("SpawnAbility caster/item fields changed.");
            // Spawn is a coroutine, so its body runs in the enumerator's MoveNext, and that is the
            // method transpiled.
            MethodInfo move = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SpawnAbility), "Spawn"));
            if (move == null) throw new MissingMethodException("Spawn coroutine changed.");
            harmony = new Harmony("galnenor.qol.orderedspirits");
            harmony.Patch(move, transpiler: new HarmonyMethod(typeof(OrderedSummonsFeature), "PatchSpawn"));
        }

        /// <summary>
        /// First use binds an entry keyed by the invariant-culture player id, so id 42 reads
        /// SpiritCycle/Character_42 with default 0, and later calls reuse the cached cursor.
        /// </summary>
        Cursor GetCursor(long id)
        {
            Cursor cursor;
            if (!cursors.TryGetValue(id, out cursor))
            {
                ConfigEntry<int> entry = config.Bind("SpiritCycle", "Character_" + id.ToString(System.Globalization.CultureInfo.InvariantCulture), 0,
                    "Next ordered spirit for this character: 0 boar, 1 wolf, 2 bear, 3 moose. Saved after successful ordered spawns; independent of world and army composition.");
                cursor = new Cursor { Saved = entry, State = new SummonCycleState(entry.Value) };
                cursors.Add(id, cursor);
            }
            return cursor;
        }

        /// <summary>
        /// Accepts only a single-spawn Spirit Caller ability whose owner is the local player with a
        /// nonzero id and whose weapon drops StaffSpiritCaller; any other cast keeps native
        /// behaviour.
        /// </summary>
        static bool Caster(SpawnAbility ability, out Player player)
        {
            player = null;
            if (!ability || PrefabName(ability.gameObject) != "staff_SpiritCaller_spawn" || ability.m_minToSpawn != 1 || ability.m_maxToSpawn != 1) return false;
            player = Owner.GetValue(ability) as Player;
            ItemDrop.ItemData item = Weapon.GetValue(ability) as ItemDrop.ItemData;
            return player && player == Player.m_localPlayer && player.GetPlayerID() != 0L && item != null && item.m_dropPrefab && item.m_dropPrefab.name == "StaffSpiritCaller";
        }

        /// <summary>
        /// Returns the four prefabs placed by their PrefabOrder position, or null if the count is
        /// not four, an entry is missing, a name is not in the order, or a slot repeats (two wolves
        /// fail on the second).
        /// </summary>
        static GameObject[] Prefabs(SpawnAbility ability)
        {
            if (ability.m_spawnPrefab == null || ability.m_spawnPrefab.Length != 4) return null;
            GameObject[] ordered = new GameObject[4];
            foreach (GameObject prefab in ability.m_spawnPrefab)
            {
                if (!prefab) return null;
                int index = Array.IndexOf(SummonCycleState.PrefabOrder, prefab.name);
                if (index < 0 || ordered[index]) return null;
                ordered[index] = prefab;
            }
            return ordered;
        }

        /// <summary>
        /// Unity appends "(Clone)", seven characters, to instantiated objects; stripping it lets
        /// names compare against prefab names.
        /// </summary>
        static string PrefabName(GameObject obj)
        {
            string name = obj.name;
            return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
        }

        /// <summary>
        /// Receives the natively picked random prefab and returns either it or the cycle's next
        /// prefab, recording a ticket only when the ordered choice is made.
        /// </summary>
        static GameObject Select(GameObject nativeRandom, SpawnAbility ability)
        {
            OrderedSummonsFeature feature = instance;
            if (feature == null || !feature.Running || !feature.Available) return nativeRandom;
            feature.Prune();
            // Dropping any earlier ticket for this ability first means a later cast that falls
            // back to random carries no stale ticket into Create or Commit.
            feature.tickets.Remove(ability);
            if (!feature.Enabled) return nativeRandom;
            try
            {
                Player player;
                if (!Caster(ability, out player)) return nativeRandom;
                GameObject[] prefabs = Prefabs(ability);
                if (prefabs == null) return nativeRandom;
                long id = player.GetPlayerID();
                int selected = feature.GetCursor(id).State.NextIndex;
                feature.tickets[ability] = new Ticket { Caster = id, SelectedIndex = selected };
                return prefabs[selected];
            }
            catch (Exception exception)
            {
                feature.warn("Ordered selection skipped: " + exception.Message);
                return nativeRandom;
            }
        }

        /// <summary>
        /// Takes the place of the coroutine's Instantiate call, receiving its three arguments plus
        /// the ability and target position pushed by the patch.
        /// </summary>
        static GameObject Create(GameObject selected, Vector3 position, Quaternion rotation, SpawnAbility ability, Vector3 target)
        {
            OrderedSummonsFeature feature = instance;
            Ticket ticket = null;
            GameObject prefab = selected;
            if (feature != null && feature.Running && feature.Available && feature.tickets.TryGetValue(ability, out ticket))
            {
                try
                {
                    Player player;
                    GameObject[] prefabs = Prefabs(ability);
                    // If the caster or the prefab list no longer qualifies, the ticket is dropped
                    // and the natively chosen prefab is created.
                    if (!Caster(ability, out player) || player.GetPlayerID() != ticket.Caster || prefabs == null)
                    {
                        feature.tickets.Remove(ability); ticket = null;
                    }
                    else
                    {
                        // The index is read again at spawn time, so the creature follows the
                        // cursor as it stands now rather than when the cast began.
                        ticket.SelectedIndex = feature.GetCursor(ticket.Caster).State.NextIndex;
                        prefab = prefabs[ticket.SelectedIndex];
                        // The substituted prefab is checked against the ability's cap here; with
                        // m_maxSpawned 3 and three already counted near the target, nothing is
                        // created and the cap message is shown.
                        if (ability.m_maxSpawned > 0 && SpawnSystem.GetNrOfInstances(prefab, target, 0f, false, false) >= ability.m_maxSpawned)
                        {
                            feature.tickets.Remove(ability);
                            player.Message(MessageHud.MessageType.Center, ability.m_maxSummonReached, 0, null, false);
                            return null;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // On any error the native prefab is used with no ticket, so Commit will not
                    // advance the cycle.
                    feature.tickets.Remove(ability); ticket = null; prefab = selected;
                    feature.warn("Ordered spawn preparation skipped: " + exception.Message);
                }
            }
            GameObject created = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (ticket != null) ticket.Created = created;
            return created;
        }

        /// <summary>
        /// Advances and saves the cursor only if the object made for this ticket still exists, is a
        /// Character, matches the chosen prefab name and has a valid network view.
        /// </summary>
        static void Commit(GameObject created, SpawnAbility ability)
        {
            OrderedSummonsFeature feature = instance;
            Ticket ticket;
            // The ticket is removed before any check, so each ticket can commit at most once.
            if (feature == null || !feature.tickets.TryGetValue(ability, out ticket)) return;
            feature.tickets.Remove(ability);
            try
            {
                if (!created || created != ticket.Created || !created.GetComponent<Character>() || PrefabName(created) != SummonCycleState.PrefabOrder[ticket.SelectedIndex]) return;
                ZNetView view = created.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                Cursor cursor = feature.GetCursor(ticket.Caster);
                // A false result leaves both the in-memory cursor and the saved entry unchanged.
                if (!cursor.State.Commit(ticket.SelectedIndex))
                {
                    feature.warn("Ordered cycle changed unexpectedly during spawn; cursor was not advanced.");
                    return;
                }
                // If saving fails, the advance still holds for the rest of the session.
                cursor.Saved.Value = cursor.State.NextIndex;
                try { feature.config.Save(); }
                catch (Exception exception) { feature.warn("Cycle advanced for this session, but could not save: " + exception.Message); }
            }
            catch (Exception exception)
            {
                feature.warn("Could not record successful ordered spawn: " + exception.Message);
            }
        }

        protected override void OnTick() { Prune(); }
        void Prune()
        {
            expired.Clear();
            foreach (KeyValuePair<SpawnAbility, Ticket> entry in tickets)
                if (!entry.Key) expired.Add(entry.Key);
            foreach (SpawnAbility owner in expired) tickets.Remove(owner);
        }
        /// <summary>
        /// Removes only this feature's Harmony patches and discards pending tickets.
        /// </summary>
        protected override void OnStop()
        {
            if (harmony != null) harmony.UnpatchSelf();
            tickets.Clear();
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Finds exactly one random prefab pick stored into the prefab field, one three-argument
        /// GameObject Instantiate call, one branch before the pre-spawn-effects load, and one
        /// discarded EffectList.Create result before the spawn-delay load; any other count or order
        /// throws instead of patching.
        /// </summary>
        static IEnumerable<CodeInstruction> PatchSpawn(IEnumerable<CodeInstruction> instructions, MethodBase original, ILGenerator generator)
        {
            List<CodeInstruction> source = new List<CodeInstruction>(instructions);
            FieldInfo owner = AccessTools.Field(original.DeclaringType, "<>4__this");
            FieldInfo target = AccessTools.Field(original.DeclaringType, "<targetPosition>5__5");
            int select = -1;
            int create = -1;
            int commit = -1;
            object afterCreate = null;
            int selects = 0;
            int creates = 0;
            int commits = 0;
            int branches = 0;
            // Starts at 1 and stops one short of the end because each match inspects neighbouring
            // instructions.
            for (int i = 1; i + 1 < source.Count; i++)
            {
                MethodInfo m = source[i].operand as MethodInfo;
                FieldInfo f = source[i].operand as FieldInfo;
                if (source[i].opcode == OpCodes.Ldelem_Ref && source[i - 1].Calls(AccessTools.Method(typeof(UnityEngine.Random), "Range", new[] { typeof(int), typeof(int) })) && source[i + 1].opcode == OpCodes.Stfld && ((FieldInfo)source[i + 1].operand).Name == "<prefab>5__9") { select = i; selects++; }
                if (source[i].opcode == OpCodes.Call && m != null && m.DeclaringType == typeof(UnityEngine.Object) && m.Name == "Instantiate" && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject) && m.GetParameters().Length == 3) { create = i; creates++; }
                if (f != null && f.DeclaringType == typeof(SpawnAbility) && f.Name == "m_preSpawnEffects" && i >= 2 && (source[i - 2].opcode == OpCodes.Br || source[i - 2].opcode == OpCodes.Br_S)) { afterCreate = source[i - 2].operand; branches++; }
                if (f != null && f.DeclaringType == typeof(SpawnAbility) && f.Name == "m_spawnDelay" && i >= 3 && source[i - 2].opcode == OpCodes.Pop && source[i - 3].operand is MethodInfo && ((MethodInfo)source[i - 3].operand).DeclaringType == typeof(EffectList) && ((MethodInfo)source[i - 3].operand).Name == "Create") { commit = i - 2; commits++; }
            }
            // Also requires Instantiate's result to go straight into local 2, and the call to
            // carry no labels or exception blocks, because it is rewritten and branched around.
            if (owner == null || target == null || selects != 1 || creates != 1 || commits != 1 || branches != 1 || select >= create || create >= commit || !(afterCreate is Label) || source[create + 1].opcode != OpCodes.Stloc_2 || source[create].labels.Count != 0 || source[create].blocks.Count != 0)
                throw new InvalidOperationException("Spirit spawn structure changed; ordered feature not patched.");

            // Marks the native store of the created object, where a non-null result from Create
            // continues.
            Label nativeSelected = generator.DefineLabel();
            source[create + 1].labels.Add(nativeSelected);
            List<CodeInstruction> result = new List<CodeInstruction>();
            for (int i = 0; i < source.Count; i++)
            {
                // Pushes the ability and target position before the call, which is retargeted to
                // Create, so Create gets the native arguments plus these two.
                if (i == create)
                {
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Ldfld, owner));
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Ldfld, target));
                    source[i].operand = AccessTools.Method(typeof(OrderedSummonsFeature), "Create");
                }
                result.Add(source[i]);
                // The random element just loaded and the ability go to Select, and its result is
                // what the following Stfld stores into the prefab field.
                if (i == select)
                {
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Ldfld, owner));
                    result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(OrderedSummonsFeature), "Select")));
                }
                // A null result from Create is popped and control jumps to the target of the
                // branch found before the pre-spawn-effects load, skipping the store into local 2.
                if (i == create)
                {
                    result.Add(new CodeInstruction(OpCodes.Dup));
                    result.Add(new CodeInstruction(OpCodes.Brtrue, nativeSelected));
                    result.Add(new CodeInstruction(OpCodes.Pop));
                    result.Add(new CodeInstruction(OpCodes.Br, (Label)afterCreate));
                }
                // After the discarded effect result, the created object in local 2 and the ability
                // are passed to Commit.
                if (i == commit)
                {
                    result.Add(new CodeInstruction(OpCodes.Ldloc_2));
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Ldfld, owner));
                    result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(OrderedSummonsFeature), "Commit")));
                }
            }
            return result;
        }
    }
}

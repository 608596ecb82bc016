// The start: plays the host's part. It sets up the stand-in world, loads the plug-in as the mod
// loader does, then reads one command a line from standard input (see README.md) and runs the game.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;

static class Program {
    static void Main() {
        World.Create();
        // Adding the plug-in to a new GameObject sends it Awake, and this first Frame gives it its
        // first FixedUpdate, Update and OnGUI before any command runs.
        BaseUnityPlugin plugin = Chainloader.Load(Assembly.Load("PelvaBex"));
        Engine.Frame();
        string line;
        while ((line = System.Console.ReadLine()) != null) {
            // Empty entries are dropped, so extra spaces don't shift words; most commands read
            // only words[1], and a missing one becomes "".
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            string rest = words.Length > 1 ? words[1] : "";
            System.Console.WriteLine("> " + line.Trim());
            switch (words[0]) {
                case "frames": for (int i = int.Parse(rest); i > 0; i--) Engine.Frame(); break;
                case "wait": World.Run(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "key": World.Key(rest); break;
                // Press stamps the key with the next frame number, and Frame raises frameCount
                // first, so GetKeyDown holds for exactly that frame: at frameCount 7 the press is
                // stamped 8 and seen in frame 8.
                case "hold": Input.Press(rest); Engine.Frame(); break;
                case "release": Input.Release(rest); Engine.Frame(); break;
                // Substring(6) keeps all of the trimmed line after "click ", so "click Reset all"
                // passes "Reset all". The first enabled button whose label contains it fires, and
                // the click is cleared at the end of the frame either way.
                case "click": GUI.click = line.Trim().Substring(6); Engine.Frame(); break;
                case "open": case "close": Show(rest, words[0] == "open"); Engine.Frame(); break;
                case "die": Player.m_localPlayer.m_health = 0f; Engine.Frame(); break;
                case "respawn":
                    UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
                    // Destroy only marks the old player, so it still gets this Frame's updates
                    // next to the new one and is removed in the Flush at the end of the frame.
                    Player.m_localPlayer = World.NewPlayer("Local player", World.LocalPlayerID);
                    Engine.Frame();
                    break;
                case "logout": UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject); Player.m_localPlayer = null; Engine.Frame(); break;
                case "time":
                    TimeSpan time = TimeSpan.ParseExact(rest, "hh\\:mm", CultureInfo.InvariantCulture);
                    // The time becomes a fraction of a 1440-minute day: 06:00 gives 360 / 1440 =
                    // 0.25, and 18:30 gives 1110 / 1440 ≈ 0.771.
                    EnvMan.instance.SetDayFraction((float)(time.TotalMinutes / 1440.0));
                    Engine.Frame();
                    break;
                case "eat": Eat(words); Engine.Frame(); break;
                case "spawn": UnityEngine.Object.Instantiate(World.Prefabs[rest], new Vector3(), Quaternion.identity); Engine.Frame(); break;
                case "kill": UnityEngine.Object.Destroy(Find(rest).gameObject); Engine.Frame(); break;
                case "pvp": Player.m_localPlayer.m_pvp = rest == "on"; Engine.Frame(); break;
                // This takes two character names and runs no frame; the pair is kept without
                // order, so "ignore a b" and "ignore b a" set the same entry.
                case "ignore": Physics.IgnoreCollision(Find(rest).GetCollider(), Find(words[2]).GetCollider(), true); break;
                // "other" makes World.Other attack, and any other word the local player;
                // World.Run(0.1f) then moves the game on by a tenth of a second.
                case "cast": (rest == "other" ? World.Other : Player.m_localPlayer).StartAttack(); World.Run(0.1f); break;
                case "newmap": World.NewMinimap(); Engine.Frame(); break;
                // The frame runs first so the printed state, GUI.drawn included, reflects this
                // frame's updates and OnGUI.
                case "show": Engine.Frame(); Print(rest); break;
                // Flush without a Frame gives the destroyed plug-in OnDisable and OnDestroy but no
                // further Update before Main returns.
                case "quit": UnityEngine.Object.Destroy(plugin.gameObject); Engine.Flush(); return;
                default: System.Console.WriteLine("Unknown command. See README.md."); break;
            }
        }
    }

    static void Show(string ui, bool open) {
        switch (ui) {
            case "console": Console.m_visible = open; break;
            case "textinput": TextInput.m_visible = open; break;
            case "menu": Menu.m_visible = open; break;
            case "inventory": InventoryGui.m_visible = open; break;
            case "store": StoreGui.m_visible = open; break;
            case "chat": Chat.instance.m_focus = open; break;
            case "map": Minimap.instance.m_largeMapOpen = open; break;
            case "minimap": Minimap.instance.m_smallRoot.SetActive(open); break;
            case "hud": Hud.instance.m_rootObject.SetActive(open); break;
        }
    }

    /// <summary>eat NAME HEALTH STAMINA EITR SECONDS [other]</summary>
    static void Eat(string[] words) {
        // Words 2 to 5 are read with the invariant culture as health, stamina, eitr and burn time:
        // "eat Bread 20 10 0 1200" gives 20, 10, 0 and 1200 seconds. A seventh word "other" feeds
        // World.Other instead.
        float[] values = words.Skip(2).Take(4).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        ItemDrop.ItemData item = new ItemDrop.ItemData();
        item.m_shared = new ItemDrop.ItemData.SharedData { m_name = words[1], m_food = values[0], m_foodStamina = values[1], m_foodEitr = values[2], m_foodBurnTime = values[3] };
        (words.Length > 6 && words[6] == "other" ? World.Other : Player.m_localPlayer).EatFood(item);
    }

    /// <summary>
    /// This returns the first character whose name starts with the text, ignoring case, so "troll"
    /// finds "Troll(Clone)"; First throws InvalidOperationException when nothing matches.
    /// </summary>
    static Character Find(string name) {
        return Character.GetAllCharacters().First(c => c.name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The instance id tells apart clones that share a name.
    /// </summary>
    static string Name(Character c) { return c.name + "#" + c.GetInstanceID(); }

    static void Print(string what) {
        switch (what) {
            case "menu":
                // GUI.drawn is cleared before each frame's OnGUI, so an empty list means nothing
                // was drawn in the last frame.
                System.Console.WriteLine(GUI.drawn.Count == 0 ? "(menu closed)" : string.Join(Environment.NewLine, GUI.drawn));
                break;
            case "input":
                Player player = Player.m_localPlayer;
                // The Unity bool conversion makes a null or destroyed player print False without
                // TakeInput being called.
                System.Console.WriteLine("game takes input: " + (player && player.TakeInput()) + ", cursor: " + ZCursor.LockState + (ZCursor.visible ? " (shown)" : " (hidden)")
                    + ", UI selection: " + (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.name : "none"));
                break;
            case "food":
                // Where(p => p) drops a player that is null or destroyed, such as the local player
                // after logout.
                foreach (Player p in new[] { Player.m_localPlayer, World.Other }.Where(p => p)) {
                    foreach (Player.Food f in p.m_foods)
                        System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1} {2:0}s left, health {3:0.#}, stamina {4:0.#}, eitr {5:0.#}", p.name, f.m_item.m_shared.m_name, f.m_time, f.m_health, f.m_stamina, f.m_eitr));
                    System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} total: health {1:0.#}, stamina {2:0.#}, eitr {3:0.#}", p.name, p.m_foods.Sum(f => f.m_health), p.m_foods.Sum(f => f.m_stamina), p.m_foods.Sum(f => f.m_eitr)));
                }
                break;
            case "clock":
                // includeInactive true finds the clock even when it is hidden, so it is reported
                // as hidden rather than as missing.
                TextMeshProUGUI label = Minimap.instance.m_mapImageSmall.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault();
                System.Console.WriteLine(label ? "clock \"" + label.text + "\" " + (label.gameObject.activeInHierarchy ? "shown" : "hidden") + " on " + label.transform.parent.name : "no clock");
                break;
            case "collisions":
                // Each unordered pair of living characters prints once because b starts after a,
                // so three characters give three lines.
                Character[] all = Character.GetAllCharacters().Where(c => !c.IsDead()).ToArray();
                for (int a = 0; a < all.Length; a++)
                    for (int b = a + 1; b < all.Length; b++)
                        System.Console.WriteLine(Name(all[a]) + " ~ " + Name(all[b]) + ": " + (Physics.GetIgnoreCollision(all[a].GetCollider(), all[b].GetCollider()) ? "ignored" : "collide"));
                break;
            case "spirits":
                foreach (Character c in Character.GetAllCharacters().Where(c => c.name.Contains("spiritcaller"))) System.Console.WriteLine(Name(c));
                // SkipWhile keeps everything from the [SpiritCycle] header to the end of the file,
                // so Character_ keys in later sections print too.
                foreach (string l in File.ReadAllLines("BepInEx/config/galnenor.qol.cfg").SkipWhile(l => l != "[SpiritCycle]").Where(l => l.StartsWith("Character_"))) System.Console.WriteLine(l);
                break;
            case "config": System.Console.WriteLine(File.ReadAllText("BepInEx/config/galnenor.qol.cfg")); break;
        }
    }
}

/*
 * These tests drive the plug-in end to end through Game and check its pure rule types directly.
 * They cover the settings file, the menu, full-duration food, the minimap clock, Spirit Caller
 * collisions and ordered summons. Each game test loads the plug-in, acts through keys, clicks,
 * frames and world time, and then asserts on the log, the settings file, the menu text or world
 * state. Several tests reopen a game with keepSettings to check that saved values are read back.
 * They also check that disposing the game undoes the plug-in's changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PelvaBex.Tests {
    public class PluginTests {
        /// <summary>
        /// These are the settings keys that a fresh load is expected to write as true.
        /// </summary>
        static readonly string[] Switches = { "FriendlySpiritCollisions", "FullDurationFood", "MinimapClock", "OrderedSpiritSummons" };

        [Fact]
        public void LoadWritesSettingsReadsThemBackAndTearsDown() {
            using (Game game = new Game()) {
                Assert.Contains("PelvaBex ready.", game.Output);
                Assert.DoesNotContain("[Error", game.Output);
                // Carriage returns are stripped so the match works with either line-ending style.
                Assert.Contains("[Menu]\n\n## Keyboard key for the PelvaBex menu. Also changeable in-game. Default F8.\nHotkey = F8", game.Settings.Replace("\r", ""));
                foreach (string key in Switches) Assert.Contains(key + " = true", game.Settings);
                Assert.True(Game.Patched);
            }
            Assert.False(Game.Patched);
            // The edited file sets Escape as the hotkey and turns food off; the next load expects
            // Escape to come back as F8 while the food switch stays false.
            File.WriteAllText(Game.ConfigPath, File.ReadAllText(Game.ConfigPath).Replace("Hotkey = F8", "Hotkey = Escape").Replace("FullDurationFood = true", "FullDurationFood = false"));
            using (Game game = new Game(keepSettings: true)) {
                Assert.Contains("Hotkey = F8", game.Settings);
                Assert.Contains("FullDurationFood = false", game.Settings);
                game.Key("F8");
                Assert.Contains("[OFF   Full-duration food]", game.Menu);
            }
        }

        [Fact]
        public void MenuOpensTogglesChangesKeyBlocksInputAndCloses() {
            using (Game game = new Game()) {
                // While the inventory is visible, F8 must not open the menu.
                InventoryGui.m_visible = true;
                game.Key("F8");
                Assert.Equal("", game.Menu);
                InventoryGui.m_visible = false;
                game.Key("F8");
                Assert.Contains("[ON   Friendly Spirit Caller collisions]\nAnyone's four Spirit Caller summons", game.Menu);
                Assert.Contains("[Menu key: F8  / Change]", game.Menu);
                // An open menu takes player input, frees the cursor and clears the UI selection.
                Assert.False(Player.m_localPlayer.TakeInput());
                Assert.Equal(CursorLockMode.None, ZCursor.LockState);
                Assert.Null(EventSystem.current.currentSelectedGameObject);
                // The attack key pressed while the menu is open must summon nothing, even after
                // five more frames.
                game.Key("Attack");
                game.Frames(5);
                Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.Contains("spiritcaller"));

                game.Click("Full-duration food");
                Assert.Contains("[OFF   Full-duration food]", game.Menu);
                Assert.Contains("Saved.", game.Menu);
                Assert.Contains("FullDurationFood = false", game.Settings);
                game.Click("Full-duration food");
                Assert.Contains("FullDurationFood = true", game.Settings);

                // Escape during key capture cancels it, Mouse1 is ignored and leaves the prompt
                // up, and then K is taken and saved.
                game.Click("Change");
                game.Key("Escape");
                Assert.Contains("Key change cancelled.", game.Menu);
                game.Click("Change");
                game.Key("Mouse1");
                Assert.Contains("[Press a key (Esc cancels)]", game.Menu);
                game.Key("K");
                Assert.Contains("Hotkey = K", game.Settings);

                game.Key("Escape");
                Assert.Equal("", game.Menu);
                // Input stays blocked right after closing and is only released after further
                // frames, which matches the grace period tested in MenuRules.
                Assert.False(Player.m_localPlayer.TakeInput());
                game.Frames(12);
                Assert.True(Player.m_localPlayer.TakeInput());
                Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);
                // Closing gives the UI selection back to the inventory craft button.
                Assert.Equal("Inventory craft button", EventSystem.current.currentSelectedGameObject.name);
                game.Key("Attack");
                game.Frames(2);
                Assert.Contains(Character.GetAllCharacters(), c => c.name.Contains("spiritcaller"));

                // Once K is the hotkey, F8 does nothing. K opens and closes the menu, the Close
                // button closes it, and zero health closes it and keeps it from reopening.
                game.Key("F8");
                Assert.Equal("", game.Menu);
                game.Key("K");
                game.Key("K");
                Assert.Equal("", game.Menu);
                game.Key("K");
                game.Click("Close");
                Assert.Equal("", game.Menu);
                game.Key("K");
                Player.m_localPlayer.m_health = 0f;
                Assert.Equal("", game.Menu);
                game.Key("K");
                Assert.Equal("", game.Menu);
            }
        }

        [Fact]
        public void MenuRules() {
            // Closing at 10 keeps blocking at 10.1 and, with a true second argument, at 10.3; only
            // at 10.3 with false does the block end.
            MenuInputState state = new MenuInputState();
            state.SetOpen(true, 9f);
            state.Update(20f, false);
            Assert.True(state.Blocking);
            state.SetOpen(false, 10f);
            state.Update(10.1f, false);
            Assert.True(state.Blocking);
            state.Update(10.3f, true);
            Assert.True(state.Blocking);
            state.Update(10.3f, false);
            Assert.False(state.Blocking);

            int hooks = 0;
            // The hook counts its calls and fails on any change to false, like a failed save.
            ToggleState toggle = new ToggleState(true, next => { hooks++; if (!next) throw new IOException("disk full"); });
            // Setting the current value returns false without calling the hook, so hooks reaches
            // only 1.
            Assert.False(toggle.Set(true));
            Assert.Throws<IOException>(() => toggle.Set(false));
            // When the hook throws, the switch keeps its old value.
            Assert.True(toggle.Enabled);
            Assert.Equal(1, hooks);
        }

        /// <summary>
        /// Only the shared food stats are filled in; the tests use nothing else.
        /// </summary>
        static ItemDrop.ItemData Food(float health, float stamina, float eitr, float seconds) {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared = new ItemDrop.ItemData.SharedData { m_food = health, m_foodStamina = stamina, m_foodEitr = eitr, m_foodBurnTime = seconds };
            return item;
        }

        [Fact]
        public void FoodKeepsFullBenefitsForTheLocalPlayerUntilItExpires() {
            using (Game game = new Game()) {
                Player local = Player.m_localPlayer;
                local.EatFood(Food(30f, 20f, 10f, 10f));
                local.EatFood(Food(20f, 40f, 5f, 20f));
                World.Other.EatFood(Food(30f, 20f, 10f, 10f));
                World.Run(5f);
                Assert.Equal(new[] { 30f, 20f, 10f, 20f, 40f, 5f }, local.m_foods.SelectMany(f => new[] { f.m_health, f.m_stamina, f.m_eitr }));
                Assert.InRange(World.Other.m_foods[0].m_health, 20f, 29f);
                // At 10.5 s the 10 s food has expired for both players, so expiry still happens
                // with the feature on.
                World.Run(5.5f);
                Assert.Single(local.m_foods);
                Assert.Empty(World.Other.m_foods);
                game.Key("F8");
                game.Click("Full-duration food");
                // With the feature off, the remaining 20-health food drops to its decayed value.
                World.Run(1.5f);
                Assert.InRange(local.m_foods[0].m_health, 1f, 19f);
            }
            // An enabled policy lifts any factor to 1 but leaves 0 unchanged, so an expired food
            // is not revived.
            Assert.Equal(1f, FoodFactorPolicy.Apply(0.4f, true));
            Assert.Equal(0.4f, FoodFactorPolicy.Apply(0.4f, false));
            Assert.Equal(0f, FoodFactorPolicy.Apply(0f, true));
        }

        /// <summary>
        /// Swaps every float constant 0.3 for 0.5 in UpdateFood, so the plug-in's search finds no
        /// matching calculation.
        /// </summary>
        static IEnumerable<CodeInstruction> NoDecaySite(IEnumerable<CodeInstruction> code) {
            return code.Select(c => c.opcode == OpCodes.Ldc_R4 && (float)c.operand == 0.3f ? new CodeInstruction(OpCodes.Ldc_R4, 0.5f) : c);
        }

        /// <summary>
        /// Copies the 37 instructions that start 11 before the first Pow call and inserts the copy
        /// right after them. For example, with Pow at 50 the range is 39 to 75 and the insert goes
        /// at 76, so the sequence appears twice.
        /// </summary>
        static IEnumerable<CodeInstruction> TwoDecaySites(IEnumerable<CodeInstruction> code) {
            List<CodeInstruction> list = code.ToList();
            int pow = list.FindIndex(c => c.operand is MethodInfo && ((MethodInfo)c.operand).Name == "Pow");
            // The copies are cloned so they are separate instruction objects from the originals.
            list.InsertRange(pow + 26, list.GetRange(pow - 11, 37).Select(c => c.Clone()));
            return list;
        }

        [Theory]
        [InlineData("NoDecaySite", "Expected food-decay calculation not found")]
        [InlineData("TwoDecaySites", "Multiple food-decay sites")]
        public void FoodPatchIsRefusedUnlessOneDecaySiteAndOnlyThatFeatureStops(string otherMod, string reason) {
            // This other patch is applied before the game loads, so the plug-in sees the changed
            // UpdateFood when it patches.
            Harmony other = new Harmony("test.otherfoodmod");
            other.Patch(AccessTools.Method(typeof(Player), "UpdateFood"), transpiler: new HarmonyMethod(typeof(PluginTests), otherMod));
            try {
                using (Game game = new Game()) {
                    Assert.Contains("[Error:PelvaBex] Full-duration food:", game.Output);
                    game.Key("F8");
                    // The refused feature is greyed with its reason, clicking it changes nothing,
                    // and food decays, while the clock still works.
                    Assert.Contains("[greyed: ON   Full-duration food]", game.Menu);
                    Assert.Contains("Unavailable: " + reason, game.Menu);
                    Assert.Contains("[ON   24-hour minimap clock]", game.Menu);
                    game.Click("Full-duration food");
                    Assert.Contains("[greyed: ON   Full-duration food]", game.Menu);
                    Player.m_localPlayer.EatFood(Food(30f, 20f, 10f, 10f));
                    World.Run(5f);
                    Assert.InRange(Player.m_localPlayer.m_foods[0].m_health, 1f, 29f);
                    Assert.StartsWith("18:0", Minimap.instance.m_mapImageSmall.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text);
                }
            } finally {
                // Unpatching in finally keeps the altered UpdateFood from reaching later tests
                // even when an assertion fails.
                other.UnpatchSelf();
            }
        }
    
        /// <summary>
        /// SingleOrDefault returns null when there is no clock and throws if there are two, so each
        /// call also checks that no duplicate exists.
        /// </summary>
        static TextMeshProUGUI Clock() { return Minimap.instance.m_mapImageSmall.GetComponentsInChildren<TextMeshProUGUI>(true).SingleOrDefault(); }

        [Fact]
        public void ClockShowsTimeOfDayAboveTheSmallMap() {
            using (Game game = new Game()) {
                Assert.Equal("18:00", Clock().text);
                // 365/1440 of a day is 365 minutes, which is 6 h 5 min, so the clock shows 06:05
                // after one frame.
                EnvMan.instance.SetDayFraction(365f / 1440f);
                game.Frames(1);
                Assert.Equal("06:05", Clock().text);
                // Hiding either the HUD root or the small map root must hide the clock, and
                // showing it again must bring the clock back.
                foreach (GameObject part in new[] { Hud.instance.m_rootObject, Minimap.instance.m_smallRoot }) {
                    part.SetActive(false);
                    game.Frames(1);
                    Assert.False(Clock().gameObject.activeInHierarchy);
                    part.SetActive(true);
                    game.Frames(1);
                    Assert.True(Clock().gameObject.activeInHierarchy);
                }
                GameObject old = Clock().gameObject;
                // A new minimap destroys the old clock, which then compares false, and one fresh
                // clock carries the same time.
                World.NewMinimap();
                game.Frames(1);
                Assert.False(old);
                Assert.Equal("06:05", Clock().text);
                game.Key("F8");
                game.Click("24-hour minimap clock");
                Assert.False(Clock().gameObject.activeSelf);
                game.Click("24-hour minimap clock");
                Assert.True(Clock().gameObject.activeSelf);
            }
            // After Dispose no clock remains under the map.
            Assert.Null(Clock());
        }

        /// <summary>
        /// Non-finite input prints dashes. Fractions wrap into one day: 2 wraps to 00:00, 1.75 and
        /// -0.25 both become 0.75 of a day, which is 18:00, and 0.9999 is 1439.86 minutes, which
        /// truncates to 23:59 instead of rounding to 24:00.
        /// </summary>
        [Theory]
        [InlineData(float.NaN, "--:--")]
        [InlineData(float.PositiveInfinity, "--:--")]
        [InlineData(float.NegativeInfinity, "--:--")]
        [InlineData(2f, "00:00")]
        [InlineData(1.75f, "18:00")]
        [InlineData(-0.25f, "18:00")]
        [InlineData(0.9999f, "23:59")]
        public void ClockFormatEdges(float dayFraction, string expected) {
            Assert.Equal(expected, ClockTime.Format(dayFraction));
        }

        static Character Spawn(string prefab) { return UnityEngine.Object.Instantiate(World.Prefabs[prefab], new Vector3(), Quaternion.identity).GetComponent<Character>(); }
        static bool Ignored(Character a, Character b) { return Physics.GetIgnoreCollision(a.GetCollider(), b.GetCollider()); }

        [Fact]
        public void SpiritsPassThroughFriendsAndCollisionComesBack() {
            // These are declared outside the game so the checks after Dispose can reach them.
            Character me, other, wolf;
            using (Game game = new Game()) {
                me = Player.m_localPlayer;
                other = World.Other;
                Character boar = Spawn("Boar_spiritcaller"), monster = Spawn("Greydwarf");
                wolf = Spawn("Wolf_spiritcaller");
                Physics.IgnoreCollision(wolf.GetCollider(), other.GetCollider());
                game.Frames(1);
                // A spirit ignores its friendly player and other spirits but not monsters, and
                // collisions between players stay untouched.
                Assert.True(Ignored(boar, me));
                Assert.True(Ignored(boar, wolf));
                Assert.False(Ignored(boar, monster));
                Assert.False(Ignored(me, other));
                // Turning on PvP makes the boar collide with this player again, while it still
                // passes through the non-PvP player.
                me.m_pvp = true;
                game.Frames(1);
                Assert.False(Ignored(boar, me));
                Assert.True(Ignored(boar, other));
                me.m_pvp = false;
                // A dead spirit's ignores are undone.
                boar.m_health = 0f;
                game.Frames(1);
                Assert.False(Ignored(boar, other));
                Assert.True(Ignored(wolf, me));
                game.Key("F8");
                game.Click("Friendly Spirit Caller");
                Assert.False(Ignored(wolf, me));
                Assert.True(Ignored(wolf, other));
                game.Click("Friendly Spirit Caller");
                game.Frames(1);
                Assert.True(Ignored(wolf, me));
            }
            Assert.False(Ignored(wolf, me));
            Assert.True(Ignored(wolf, other));
        }

        static string[] Spirits() { return Character.GetAllCharacters().Where(c => c.name.Contains("spiritcaller")).Select(c => c.name.Replace("_spiritcaller(Clone)", "")).ToArray(); }
        /// <summary>
        /// The 0.1 s of world time lets the cast finish before the next check.
        /// </summary>
        static void Cast(Player player) { player.StartAttack(); World.Run(0.1f); }

        [Fact]
        public void LocalCastsSummonInOrderWithinTheCapAndSaveTheCursor() {
            using (Game game = new Game()) {
                // Four casts summon in a fixed order, and the saved cursor wraps back to 0.
                for (int i = 0; i < 4; i++) Cast(Player.m_localPlayer);
                Assert.Equal(new[] { "Boar", "Wolf", "Bjorn", "Moose" }, Spirits());
                Assert.Contains("Character_1001 = 0", game.Settings);
                // A fifth cast at the cap shows a message and summons nothing.
                Cast(Player.m_localPlayer);
                Assert.Contains("Message (Center) to Local player: You can't summon more of this spirit.", game.Output);
                Assert.Equal(4, Spirits().Length);
                UnityEngine.Object.Destroy(Character.GetAllCharacters().First(c => c.name.StartsWith("Boar")).gameObject);
                game.Frames(1);
                // After the boar is removed, the next cast summons it again and moves the cursor
                // to 1.
                Cast(Player.m_localPlayer);
                Assert.Equal(new[] { "Wolf", "Bjorn", "Moose", "Boar" }, Spirits());
                Assert.Contains("Character_1001 = 1", game.Settings);
                // The other player's casts neither move nor save a cursor.
                Cast(World.Other);
                Assert.Equal(5, Spirits().Length);
                Assert.Contains("Character_1001 = 1", game.Settings);
                Assert.DoesNotContain("Character_2002", game.Settings);
            }
            using (Game game = new Game(keepSettings: true)) {
                // The reloaded cursor 1 gives Wolf first and then saves 2.
                Cast(Player.m_localPlayer);
                Assert.Equal(new[] { "Wolf" }, Spirits());
            }
            // With a cursor of 7, which is out of range, the order restarts at Boar.
            File.WriteAllText(Game.ConfigPath, File.ReadAllText(Game.ConfigPath).Replace("Character_1001 = 2", "Character_1001 = 7"));
            using (Game game = new Game(keepSettings: true)) {
                Cast(Player.m_localPlayer);
                Assert.Equal(new[] { "Boar" }, Spirits());
                game.Key("F8");
                // With ordering off, a cast leaves the saved cursor at 1.
                game.Click("Ordered Spirit Caller");
                Cast(Player.m_localPlayer);
                Assert.Contains("Character_1001 = 1", game.Settings);
            }
        }

        [Fact]
        public void SummonCycleRules() {
            // Negative or too-large start values reset to index 0.
            Assert.Equal(0, new SummonCycleState(-1).NextIndex);
            Assert.Equal(0, new SummonCycleState(4).NextIndex);
            SummonCycleState state = new SummonCycleState(3);
            // A commit for a different index is refused and keeps the cursor; committing the
            // pending index 3 wraps it to 0.
            Assert.False(state.Commit(2));
            Assert.Equal(3, state.NextIndex);
            Assert.True(state.Commit(3));
            Assert.Equal(0, state.NextIndex);
        }
    }
}

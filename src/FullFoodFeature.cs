/*
 * Keeps the local player's food at full health, stamina and Eitr values by rewriting
 * Player.UpdateFood with a Harmony transpiler during Initialize. RemoveDecay searches the method's
 * IL for exactly one fixed instruction shape: a Mathf.Pow factor stored in a local and multiplied
 * into each food's three values. It then inserts a call to AdjustFactor directly after Pow.
 * AdjustFactor reads the static instance on every call to decide whether FoodFactorPolicy
 * substitutes 1. InputGuard uses prefixes on input and camera methods to block game input while a
 * menu is open and briefly after it closes, and MenuInputState holds that timing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PelvaBex {
    internal sealed class FullFoodFeature : QolFeature {
        private const string Id = "galnenor.qol.food";
        /// <summary>
        /// Static so the injected AdjustFactor call, which runs inside game code, can read the live
        /// feature's flags; OnStop clears it only if it still points here.
        /// </summary>
        private static FullFoodFeature instance;
        private Harmony harmony;

        public FullFoodFeature(ConfigFile config) : base(config, "FullDurationFood", "Full-duration food", "Personal: full food health, stamina and Eitr benefits until normal expiry. Changes apply on the next normal food tick; timers and regeneration stay normal.") { }

        public override void Initialize() {
            instance = this;
            harmony = new Harmony(Id);
            // Selects the (float, bool) overload and throws MissingMethodException instead of
            // returning quietly when it is absent.
            MethodInfo method = AccessTools.Method(typeof(Player), "UpdateFood", new Type[] { typeof(float), typeof(bool) });
            if (method == null) throw new MissingMethodException("Player.UpdateFood changed.");
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(FullFoodFeature), "RemoveDecay"));
        }

        private static float AdjustFactor(float nativeFactor, Player player) {
            // Active only when this feature is running, available and enabled and the updated
            // player is the local player; every other player keeps the native factor. Unity's bool
            // test on player also rejects destroyed objects.
            bool active = instance != null && instance.Running && instance.Available && instance.Enabled &&
                player && player == Player.m_localPlayer;
            return FoodFactorPolicy.Apply(nativeFactor, active);
        }

        /// <summary>
        /// Throws when the decay site is absent or appears more than once, so an unexpected IL
        /// layout is never rewritten.
        /// </summary>
        private static IEnumerable<CodeInstruction> RemoveDecay(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int site = -1;
            // Starts at 11 and requires i + 25 in range because MatchesDecay reads back to code[i
            // - 10] and forward to code[i + 25], the third stfld at i + 16 + 9.
            for (int i = 11; i + 25 < code.Count; i++) {
                if (!MatchesDecay(code, i)) continue;
                if (site >= 0) throw new InvalidOperationException("Multiple food-decay sites; refusing an ambiguous patch.");
                site = i;
            }
            if (site < 0) throw new InvalidOperationException("Expected food-decay calculation not found; game or another food mod changed it.");
            // After Pow the factor is on the stack; ldarg_0 pushes the Player, and
            // AdjustFactor(float, Player) consumes both and leaves its result for the original
            // stloc, now at site + 3.
            code.Insert(site + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(site + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(FullFoodFeature), "AdjustFactor")));
            return code;
        }

        /// <summary>
        /// Checks a fixed window around the Pow call at i: m_time load at i - 10, m_foodBurnTime
        /// load at i - 6, div at i - 5, Clamp01 at i - 4 and the 0.3 constant at i - 1.
        /// </summary>
        private static bool MatchesDecay(List<CodeInstruction> code, int i) {
            if (!Calls(code[i], typeof(Mathf), "Pow") || code[i - 1].opcode != OpCodes.Ldc_R4 ||
                !(code[i - 1].operand is float) || (float)code[i - 1].operand != 0.3f ||
                !Calls(code[i - 4], typeof(Mathf), "Clamp01") || code[i - 5].opcode != OpCodes.Div ||
                !Field(code[i - 6], OpCodes.Ldfld, typeof(ItemDrop.ItemData.SharedData), "m_foodBurnTime") ||
                !Field(code[i - 10], OpCodes.Ldfld, typeof(Player.Food), "m_time")) return false;
            // The local stored after Pow must match the one stored after Clamp01 and reloaded as
            // Pow's base, so Pow is known to act on the clamped ratio held there.
            int food = Local(code[i + 1], true);
            if (food < 0 || Local(code[i - 3], true) != food || Local(code[i - 2], false) != food) return false;
            string[] nutrition = { "m_food", "m_foodStamina", "m_foodEitr" };
            string[] resource = { "m_health", "m_stamina", "m_eitr" };
            // The three blocks sit 8 instructions apart: a SharedData field load, the factor local
            // load, mul, then a store into the matching Player.Food field, e.g. m_foodStamina
            // times the factor into m_stamina for k = 1.
            for (int k = 0; k < 3; k++) {
                int j = i + k * 8;
                if (!Field(code[j + 6], OpCodes.Ldfld, typeof(ItemDrop.ItemData.SharedData), nutrition[k]) ||
                    Local(code[j + 7], false) != food || code[j + 8].opcode != OpCodes.Mul ||
                    !Field(code[j + 9], OpCodes.Stfld, typeof(Player.Food), resource[k])) return false;
            }
            return true;
        }
        private static bool Calls(CodeInstruction instruction, Type type, string name) {
            MethodInfo method = instruction.operand as MethodInfo;
            return instruction.opcode == OpCodes.Call && method != null && method.DeclaringType == type && method.Name == name;
        }
        private static bool Field(CodeInstruction instruction, OpCode opcode, Type type, string name) {
            FieldInfo field = instruction.operand as FieldInfo;
            return instruction.opcode == opcode && field != null && field.DeclaringType == type && field.Name == name;
        }
        /// <summary>
        /// Returns the local index used by a stloc (store true) or ldloc (store false), or -1 for
        /// any other opcode; the short forms map directly to 0-3.
        /// </summary>
        private static int Local(CodeInstruction instruction, bool store) {
            OpCode c = instruction.opcode;
            if (c == (store ? OpCodes.Stloc_0 : OpCodes.Ldloc_0)) return 0;
            if (c == (store ? OpCodes.Stloc_1 : OpCodes.Ldloc_1)) return 1;
            if (c == (store ? OpCodes.Stloc_2 : OpCodes.Ldloc_2)) return 2;
            if (c == (store ? OpCodes.Stloc_3 : OpCodes.Ldloc_3)) return 3;
            if (c != (store ? OpCodes.Stloc : OpCodes.Ldloc) && c != (store ? OpCodes.Stloc_S : OpCodes.Ldloc_S)) return -1;
            LocalBuilder local = instruction.operand as LocalBuilder;
            // The long and short forms can carry either a LocalBuilder or a numeric operand, so
            // both are handled.
            return local == null ? Convert.ToInt32(instruction.operand) : local.LocalIndex;
        }
        /// <summary>
        /// Removes every method patched under this Harmony id, so UpdateFood no longer calls
        /// AdjustFactor.
        /// </summary>
        protected override void OnStop() { if (harmony != null) harmony.UnpatchSelf(); if (instance == this) instance = null; }
    }

    /// <summary>
    /// Blocks game input while a menu is open, and afterwards until the closing input is released.
    /// </summary>
    internal sealed class InputGuard : IDisposable {
        private readonly MenuInputState state = new MenuInputState();
        private Harmony harmony;
        private static InputGuard current;
        private KeyCode releaseKey;
        /// <summary>
        /// Set only while this class reads input itself, so its own ZInput calls get through the
        /// same blocking prefixes.
        /// </summary>
        private static bool readingMenuInput;
        public bool Blocking { get { return state.Blocking; } }
        /// <summary>
        /// Static because the Harmony prefixes are static; they consult the installed guard held in
        /// current.
        /// </summary>
        private static bool Block { get { return current != null && current.Blocking && !readingMenuInput; } }

        /// <summary>
        /// Each Patch call throws on a missing overload, so a changed game signature stops Install
        /// at that point.
        /// </summary>
        public void Install() {
            current = this;
            harmony = new Harmony("galnenor.qol.menu");
            Patch(typeof(Player), "TakeInput", new Type[0], "BlockBoolean");
            Patch(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) }, "BlockBoolean");
            Patch(typeof(GameCamera), "UpdateMouseCapture", new Type[0], "CaptureCursor");
            foreach (string method in new string[] { "GetButton", "GetButtonDown", "GetButtonUp" }) Patch(typeof(ZInput), method, new Type[] { typeof(string) }, "BlockBoolean");
            foreach (string method in new string[] { "GetMouseButton", "GetMouseButtonDown", "GetMouseButtonUp" }) Patch(typeof(ZInput), method, new Type[] { typeof(int) }, "BlockBoolean");
            foreach (string method in new string[] { "GetKey", "GetKeyDown", "GetKeyUp" }) Patch(typeof(ZInput), method, new Type[] { typeof(KeyCode), typeof(bool) }, "BlockBoolean");
            foreach (string method in new string[] { "GetJoyLeftStickX", "GetJoyLeftStickY", "GetJoyRightStickX", "GetJoyRightStickY" }) Patch(typeof(ZInput), method, new Type[] { typeof(bool) }, "BlockFloat");
            foreach (string method in new string[] { "GetMouseScrollWheel", "GetJoyLTrigger", "GetJoyRTrigger" }) Patch(typeof(ZInput), method, new Type[0], "BlockFloat");
            Patch(typeof(ZInput), "GetMouseDelta", new Type[0], "BlockVector");
        }
        private void Patch(Type type, string method, Type[] args, string prefix) {
            MethodInfo target = AccessTools.Method(type, method, args);
            if (target == null) throw new MissingMethodException(type.Name, method);
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(InputGuard), prefix));
        }
        /// <summary>
        /// Reads a menu hotkey while readingMenuInput is set, so the blocking prefix lets the call
        /// through.
        /// </summary>
        public bool KeyDown(KeyCode key) {
            readingMenuInput = true;
            try { return ZInput.GetKeyDown(key, true); }
            finally { readingMenuInput = false; }
        }
        public void SetOpen(bool value, KeyCode key) {
            state.SetOpen(value, Time.unscaledTime);
            // Opening frees the cursor. Closing remembers the closing key, delays player input 0.2
            // seconds and ignores mouse input for two frames, so the game does not act on the
            // closing press.
            if (value) Unlock(); else { releaseKey = key; PlayerController.SetTakeInputDelay(0.2f); ZInput.IgnoreMouseInputForFrames(2); }
        }
        public void Update() {
            // While the menu is open, re-unlocks the cursor every frame and skips the release
            // check.
            if (state.Open) { Unlock(); return; }
            if (!state.Blocking) return;
            readingMenuInput = true;
            try {
                // Blocking continues after close while any of these is held: the release key,
                // Escape, any mouse button, Attack or SecondaryAttack, or a trigger past 0.2.
                bool closingInput = ZInput.GetKey(releaseKey, true) || ZInput.GetKey(KeyCode.Escape, true) ||
                    ZInput.GetMouseButton(0) || ZInput.GetMouseButton(1) || ZInput.GetMouseButton(2) ||
                    ZInput.GetButton("Attack") || ZInput.GetButton("SecondaryAttack") ||
                    ZInput.GetJoyLTrigger() > 0.2f || ZInput.GetJoyRTrigger() > 0.2f;
                state.Update(Time.unscaledTime, closingInput);
            } finally { readingMenuInput = false; }
        }
        private static void Unlock() {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        /// <summary>
        /// While blocking, skips the camera's cursor capture and unlocks the cursor instead.
        /// </summary>
        private static bool CaptureCursor() { if (!Block) return true; Unlock(); return false; }
        /// <summary>
        /// Returning true runs the original method; returning false skips it and uses __result, so
        /// while blocking, buttons read false, axes 0 and mouse delta zero.
        /// </summary>
        private static bool BlockBoolean(ref bool __result) { if (!Block) return true; __result = false; return false; }
        private static bool BlockFloat(ref float __result) { if (!Block) return true; __result = 0f; return false; }
        private static bool BlockVector(ref Vector2 __result) { if (!Block) return true; __result = Vector2.zero; return false; }
        /// <summary>
        /// Resets state first so Blocking turns false, then unpatches, and clears the static slot
        /// only if this guard still owns it.
        /// </summary>
        public void Dispose() { state.Reset(); if (harmony != null) { harmony.UnpatchSelf(); harmony = null; } if (current == this) current = null; }
    }

    /// <summary>
    /// Tracks whether a menu is open and whether a lockout is still pending after it closed.
    /// </summary>
    internal sealed class MenuInputState {
        private bool pending;
        private float releaseAfter;
        public bool Open { get; private set; }
        public bool Blocking { get { return Open || pending; } }
        /// <summary>
        /// Closing starts the pending lockout with a release time 0.2 seconds later; opening clears
        /// pending.
        /// </summary>
        public void SetOpen(bool value, float now) { Open = value; pending = !value; releaseAfter = now + 0.2f; }
        /// <summary>
        /// Pending ends only after the release time with no closing input held: closed at 10.0, it
        /// persists at 10.1 and clears at the first idle Update from 10.2 on.
        /// </summary>
        public void Update(float now, bool closingInputHeld) { if (!Open && pending && now >= releaseAfter && !closingInputHeld) pending = false; }
        public void Reset() { Open = false; pending = false; }
    }
}

/*
 * Each test builds one game in a shared temp folder and captures console output so it can search
 * the log text. The constructor can wipe the saved settings, then creates the world, loads the
 * plug-in assembly through the chainloader and runs one frame. The properties read the captured
 * log, the settings file and the drawn menu. Dispose destroys the plug-in, flushes and restores
 * the console. Parallel tests are switched off because the current directory and Console.Out are
 * shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvaBex.Tests {
    /// <summary>The stand-in world with the plug-in loaded as the start loads it; Dispose quits.</summary>
    sealed class Game : IDisposable {
        /// <summary>
        /// Every game switches the process current directory here, so the relative ConfigPath
        /// always resolves inside this folder.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "pelvabex-tests");
        public const string ConfigPath = "BepInEx/config/galnenor.qol.cfg";
        readonly StringWriter output = new StringWriter();
        readonly BaseUnityPlugin plugin;

        public Game(bool keepSettings = false) {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            // Without the BepInEx folder the plug-in writes default settings; keepSettings lets a
            // test edit the file between two games and see it read back.
            if (!keepSettings && Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            System.Console.SetOut(output);
            World.Create();
            plugin = Chainloader.Load(typeof(Plugin).Assembly);
            Engine.Frame();
        }

        public string Output { get { return output.ToString(); } }
        public string Settings { get { return File.ReadAllText(ConfigPath); } }
        /// <summary>
        /// A frame runs before reading, so the text reflects keys and clicks since the last draw.
        /// </summary>
        public string Menu { get { Engine.Frame(); return string.Join("\n", GUI.drawn); } }
        public void Frames(int count) { for (int i = 0; i < count; i++) Engine.Frame(); }
        public void Key(string name) { World.Key(name); }
        /// <summary>
        /// The frame after setting the text is where the menu draw sees and consumes the click.
        /// </summary>
        public void Click(string text) { GUI.click = text; Engine.Frame(); }

        public void Dispose() {
            UnityEngine.Object.Destroy(plugin.gameObject);
            Engine.Flush();
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        }

        /// <summary>
        /// True while any patched method still lists an owner, so after Dispose it shows whether
        /// teardown removed every patch.
        /// </summary>
        public static bool Patched { get { return Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Count > 0); } }
    }
}

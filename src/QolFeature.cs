/*
 * Base for toggleable features: binds a persisted on/off setting and forwards ticks, toggles and
 * stops to subclass hooks.
 */
using System;
using BepInEx.Configuration;
namespace PelvaBex {
    internal abstract class QolFeature : IDisposable {
        private readonly ConfigEntry<bool> setting;
        private readonly ToggleState state;
        public string Title { get; private set; }
        public string Description { get; private set; }
        public string Status { get; protected set; }
        public bool Available { get; private set; }
        public bool Running { get; private set; }
        public bool Enabled { get { return state.Enabled; } }
        protected QolFeature(ConfigFile config, string key, string title, string description) {
            Title = title; Description = description;
            // Bound under the Features section with a default of true, so a fresh config starts
            // every feature enabled.
            setting = config.Bind("Features", key, true, description);
            state = new ToggleState(setting.Value, OnToggle);
            Available = true; Running = true; Status = "";
        }
        public void SetEnabled(bool value) {
            if (!Available) return;
            // Writes the config only when state.Set returns true, and never once the feature is
            // unavailable.
            if (state.Set(value)) setting.Value = value;
        }
        public virtual void Initialize() {}
        public void Tick() { if (Available && Running && Enabled) OnTick(); }
        protected virtual void OnTick() {}
        protected virtual void OnToggle(bool next) {}
        /// <summary>
        /// Marks the feature permanently unavailable, stores the innermost exception's message as
        /// its status and stops it.
        /// </summary>
        public void Fail(Exception error) { Available = false; Status = "Unavailable: " + error.GetBaseException().Message; Dispose(); }
        /// <summary>
        /// Running guards OnStop, so repeated Dispose or Fail calls stop the feature only once.
        /// </summary>
        public void Dispose() { if (!Running) return; Running = false; OnStop(); }
        protected virtual void OnStop() {}
    }
}

/*
 * Draws the in-game time as an HH:mm label above the small minimap and refreshes it on each
 * enabled tick. OnTick creates the label lazily under the minimap image and hides it whenever the
 * player, HUD or minimap isn't ready. When the minimap instance changes, Clear destroys the label
 * and the next ready tick rebuilds it.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PelvaBex {
    internal sealed class MinimapClockFeature : QolFeature {
        private TextMeshProUGUI label;
        private Minimap owner;
        public MinimapClockFeature(ConfigFile config) : base(config, "MinimapClock", "24-hour minimap clock", "Show Valheim's in-game time above the minimap (HH:mm).") { }

        protected override void OnTick() {
            Minimap map = Minimap.instance;
            // A different Minimap than the one that owns the label means the old label is
            // destroyed so it can be rebuilt under the new map.
            if (owner != map) Clear();
            if (!map || !map.m_smallRoot || !map.m_mapImageSmall || !map.m_biomeNameSmall) return;
            bool ready = Player.m_localPlayer && EnvMan.instance && Hud.instance && Hud.instance.IsVisible() &&
                map.m_smallRoot.activeInHierarchy;
            // Not ready only hides the label; it is kept for reuse.
            if (!ready) { if (label) label.gameObject.SetActive(false); return; }
            if (!label) {
                owner = map;
                GameObject gameObject = new GameObject("PelvaBexClock", typeof(RectTransform));
                // Created inactive so the activeSelf check below treats a new label the same way
                // as a re-shown one.
                gameObject.SetActive(false);
                gameObject.transform.SetParent(map.m_mapImageSmall.transform, false);
                label = gameObject.AddComponent<TextMeshProUGUI>();
                label.font = map.m_biomeNameSmall.font;
                label.fontSharedMaterial = map.m_biomeNameSmall.fontSharedMaterial;
                label.fontSize = 20f;
                label.fontStyle = FontStyles.Bold;
                label.color = Color.white;
                label.alignment = TextAlignmentOptions.Center;
                label.raycastTarget = false;
                label.maskable = false;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Overflow;
                RectTransform rect = label.rectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
                // Top-center anchor with a bottom pivot puts the label's bottom edge 4 units above
                // the map image's top edge.
                rect.pivot = new Vector2(0.5f, 0f);
                rect.sizeDelta = new Vector2(120f, 26f);
                rect.anchoredPosition = new Vector2(0f, 4f);
            }
            // True whenever the label was inactive, whether new or hidden; such labels get culling
            // off and a forced mesh rebuild so the text shows on this same tick.
            bool recreated = !label.gameObject.activeSelf;
            label.gameObject.SetActive(true);
            label.text = ClockTime.Format(EnvMan.instance.GetDayFraction());
            if (recreated) {
                label.canvasRenderer.cull = false;
                label.SetAllDirty();
                label.ForceMeshUpdate();
            }
        }
        /// <summary>
        /// Enabling draws at once instead of waiting for the next Tick; disabling only hides the
        /// label.
        /// </summary>
        protected override void OnToggle(bool next) { if (next) OnTick(); else if (label) label.gameObject.SetActive(false); }
        protected override void OnStop() { Clear(); }
        private void Clear() { if (label) { label.gameObject.SetActive(false); Object.Destroy(label.gameObject); } label = null; owner = null; }
    }
}

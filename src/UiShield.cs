/*
 * Shows an invisible full-screen canvas above all other UI to soak up pointer input, clearing the
 * UI selection on every call while active. Calls are meant to repeat each frame. The selection is
 * saved only on the off-to-on edge and restored on the on-to-off edge, and only if that event
 * system is still current and the saved object is still active.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PelvaBex;

/// <summary>
/// Full-screen overlay that consumes pointer input below it while active and
/// restores the previous UI selection when it is turned off.
/// </summary>
internal sealed class UiShield
{
    private GameObject overlay;
    private EventSystem eventSystem;
    private GameObject priorSelection;
    private bool active;

    public void SetActive(bool value)
    {
        if (value && !active)
        {
            if (!overlay)
            {
                // Built lazily on first activation and reused after that. DontDestroyOnLoad keeps
                // it alive across scene loads until Dispose.
                overlay = new GameObject("PelvaBex input shield", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                Object.DontDestroyOnLoad(overlay);
                var canvas = overlay.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The highest sorting order puts the overlay above every other screen-space
                // canvas.
                canvas.sortingOrder = short.MaxValue;
                var blocker = new GameObject("Block underlying UI", typeof(RectTransform), typeof(Image));
                blocker.transform.SetParent(overlay.transform, false);
                var rect = blocker.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                var image = blocker.GetComponent<Image>();
                // An almost transparent colour keeps the blocker invisible while raycastTarget
                // lets it catch pointer events.
                image.color = new Color(0f, 0f, 0f, 0.001f);
                image.raycastTarget = true;
            }
            eventSystem = EventSystem.current;
            priorSelection = eventSystem ? eventSystem.currentSelectedGameObject : null;
            overlay.SetActive(true);
        }
        // While consuming input, clear any UI selection every frame so the
        // overlay never submits it.
        if (value && EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
        if (!value && active)
        {
            if (overlay) overlay.SetActive(false);
            if (eventSystem && EventSystem.current == eventSystem && priorSelection && priorSelection.activeInHierarchy)
                eventSystem.SetSelectedGameObject(priorSelection);
            eventSystem = null;
            priorSelection = null;
        }
        active = value;
    }

    /// <summary>
    /// Restores the selection through SetActive before destroying the overlay.
    /// </summary>
    public void Dispose()
    {
        SetActive(false);
        if (overlay) Object.Destroy(overlay);
    }
}

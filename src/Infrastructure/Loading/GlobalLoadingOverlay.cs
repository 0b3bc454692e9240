/*
 * Shows a full-screen loading backdrop with a title and progress bar on a single object that
 * persists across scenes and is created on the first Show. The UI is built asynchronously after
 * Addressables initialize and two stylesheets load. Until then, title, progress and visibility
 * wait in pending fields, and PostBuildFlush applies them. CompleteAndHide keeps the overlay up
 * for at least MinVisibleSeconds, fills the bar to 100 and then hides it.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

namespace Assets.Scripts.Infrastructure.Loading
{
    public class GlobalLoadingOverlay : MonoBehaviour
    {
        private const string OverlayAddress = "ui/overlay";
        private const string ProgressAddress = "ui/progress";

        /// <summary>
        /// Created only by Ensure, which only Show calls; every other static entry point returns
        /// early while this is null.
        /// </summary>
        static GlobalLoadingOverlay _instance;

        UIDocument _uiDocument;

        VisualElement _rootElement;
        VisualElement _bottomBarRoot;
        Label _titleLabel;
        ProgressBar _progressBar;

        /// <summary>
        /// _built turns true at the end of BuildTree; until then Show, SetTitle and SetProgress
        /// record into _visible, _pendingTitle and _pendingProgress instead of touching elements.
        /// </summary>
        bool _built;
        bool _visible;
        /// <summary>
        /// Unscaled time, so a timeScale of zero does not freeze the minimum visible period.
        /// </summary>
        float _shownAt;
        Coroutine _hideRoutine;
        const float MinVisibleSeconds = 0.6f;
        
        float? _pendingProgress;
        string _pendingTitle = "";

        public static void Show(string title = null)
        {
            Ensure();
            var t = string.IsNullOrEmpty(title) ? Scripts.Localization.L10n.UI("overlay.loading") : title;

            // Before the build finishes only the intent is recorded; PostBuildFlush shows the
            // overlay with this title once the tree exists.
            if (_instance._built)
                _instance.InternalShow(t);
            else
            {
                _instance._visible = true;
                _instance._pendingTitle = t;
            }
        }

        public static void SetTitle(string title)
        {
            if (_instance == null) return;
            var t = string.IsNullOrEmpty(title) ? Scripts.Localization.L10n.UI("overlay.loading") : title;
            if (_instance._built && _instance._titleLabel != null)
                _instance._titleLabel.text = t;
            else
                _instance._pendingTitle = t;
        }

        /// <summary>
        /// Accepts either 0..100, or 0..1 when animate is true. For example, 0.42 with animate is
        /// shown as 42.
        /// </summary>
        public static void SetProgress(float value, bool animate = false)
        {
            if (_instance == null) return;
            // Stored as a pending value whenever the bar does not exist yet. PostBuildFlush
            // applies it once and clears it.
            var p = animate ? Mathf.Clamp01(value) * 100f : Mathf.Clamp(value, 0f, 100f);
            
            if (_instance._built && _instance._progressBar != null)
                _instance._progressBar.value = p;
            else
                _instance._pendingProgress = p;
        }

        public static void CompleteAndHide()
        {
            if (_instance == null) return;
            // Stopping the previous routine keeps two hide animations from running at once.
            if (_instance._hideRoutine != null) _instance.StopCoroutine(_instance._hideRoutine);
            _instance._hideRoutine = _instance.StartCoroutine(_instance.CompleteThenHideRoutine());
        }

        public static void HideNow()
        {
            if (_instance == null) return;
            _instance.InternalHideImmediate();
        }

        /// <summary>
        /// The object persists across scene loads, and the UI build starts at once as a coroutine,
        /// so calls made in the same frame still find the tree unbuilt.
        /// </summary>
        static void Ensure()
        {
            if (_instance != null) return;

            var go = new GameObject("GlobalLoadingOverlay");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<GlobalLoadingOverlay>();

            _instance.StartCoroutine(_instance.BuildUiAsync());
        }

        System.Collections.IEnumerator BuildUiAsync()
        {
            var initHandle = Addressables.InitializeAsync();
            yield return initHandle;

            // Searched before this component adds its own UIDocument, so any match belongs to
            // another document whose panel settings are borrowed; if none is found, panelSettings
            // stays unset.
            var existing = FindFirstObjectByType<UIDocument>();

            _uiDocument = gameObject.AddComponent<UIDocument>();
            if (existing) _uiDocument.panelSettings = existing.panelSettings;
            // A very high sorting order, so the overlay draws above documents with lower orders.
            _uiDocument.sortingOrder = 50000;
            _uiDocument.rootVisualElement.style.flexGrow = 1f;

            var handleOverlay = Addressables.LoadAssetAsync<StyleSheet>(OverlayAddress);
            // Both loads start before either is awaited, so they run together.
            var handleProgress = Addressables.LoadAssetAsync<StyleSheet>(ProgressAddress);

            yield return handleOverlay;
            yield return handleProgress;

            // A failed stylesheet is only logged; the tree is still built, just without those
            // styles.
            if (handleOverlay.Status == AsyncOperationStatus.Succeeded)
                _uiDocument.rootVisualElement.styleSheets.Add(handleOverlay.Result);
            else
                Debug.LogError($"[GLO] Failed to load {OverlayAddress}: {handleOverlay.OperationException}");

            if (handleProgress.Status == AsyncOperationStatus.Succeeded)
                _uiDocument.rootVisualElement.styleSheets.Add(handleProgress.Result);
            else
                Debug.LogError($"[GLO] Failed to load {ProgressAddress}: {handleProgress.OperationException}");

            BuildTree();
            PostBuildFlush();
        }

        void BuildTree()
        {
            _rootElement = new VisualElement { name = "GLO_Root" };
            _rootElement.AddToClassList("overlay-backdrop");
            
            // The backdrop and bar are pickable, so they take pointer events themselves and clicks
            // do not reach elements beneath them while shown.
            _rootElement.pickingMode = PickingMode.Position; 

            _uiDocument.rootVisualElement.Add(_rootElement);

            _bottomBarRoot = new VisualElement { name = "GLO_Bottom" };
            _bottomBarRoot.AddToClassList("overlay-bottom");
            _bottomBarRoot.pickingMode = PickingMode.Position; 

            _titleLabel = new Label(Scripts.Localization.L10n.UI("overlay.loading")) { name = "LoadingTitle" };
            _titleLabel.AddToClassList("overlay-bottom-title");

            _progressBar = new ProgressBar { name = "LoadingProgress", lowValue = 0f, highValue = 100f, value = 0f };
            _progressBar.AddToClassList("progress");
            _progressBar.AddToClassList("progress--lg");
            _progressBar.title = string.Empty;

            _bottomBarRoot.Add(_titleLabel);
            _bottomBarRoot.Add(_progressBar);
            _rootElement.Add(_bottomBarRoot);

            // Starts hidden; _built is set last, so it reports true only once every element
            // exists.
            _rootElement.style.display = DisplayStyle.None;
            _built = true;
        }

        void PostBuildFlush()
        {
            _titleLabel.text = string.IsNullOrEmpty(_pendingTitle) ? Scripts.Localization.L10n.UI("overlay.loading") : _pendingTitle;
            if (_pendingProgress.HasValue)
                _progressBar.value = _pendingProgress.Value;
            _pendingProgress = null;

            // _visible was set by a Show that arrived before the build; this is what makes that
            // earlier call actually appear.
            if (_visible)
                InternalShow(_pendingTitle);
        }

        void InternalShow(string title)
        {
            if (_rootElement == null) return;
            // A new show ends an earlier CompleteAndHide, so it cannot hide this load.
            if (_hideRoutine != null) StopCoroutine(_hideRoutine);
            _titleLabel.text = string.IsNullOrEmpty(title) ? Scripts.Localization.L10n.UI("overlay.loading") : title;
            if (_pendingProgress.HasValue)
                _progressBar.value = _pendingProgress.Value;

            _rootElement.style.display = DisplayStyle.Flex;             
            _visible = true;
            // Recorded so CompleteThenHideRoutine can hold the overlay for at least
            // MinVisibleSeconds from this moment.
            _shownAt = Time.unscaledTime;
        }

        /// <summary>
        /// If the overlay was shown 0.2 s ago, the routine first waits 0.4 s, then fills the bar
        /// from its current value to 100 over 0.35 s and hides it; if the overlay is not visible,
        /// the routine ends at once.
        /// </summary>
        System.Collections.IEnumerator CompleteThenHideRoutine()
        {
            if (!_visible) yield break;

            float elapsed = Time.unscaledTime - _shownAt;
            if (elapsed < MinVisibleSeconds)
                yield return new WaitForSecondsRealtime(MinVisibleSeconds - elapsed);

            float start = _progressBar != null ? _progressBar.value : 0f;
            float t = 0f, dur = 0.35f;
            // t can pass 1 on the last frame; Mathf.Lerp clamps it, so the bar stops at exactly
            // 100.
            while (t < 1f)
            {
                t += Time.unscaledDeltaTime / dur;
                if (_progressBar != null) _progressBar.value = Mathf.Lerp(start, 100f, t);
                yield return null;
            }

            InternalHideImmediate();
        }

        /// <summary>
        /// Only hides the tree, keeping the elements built so a later Show reuses them.
        /// </summary>
        void InternalHideImmediate()
        {
            _visible = false;
            if (_rootElement != null)
                _rootElement.style.display = DisplayStyle.None;         
        }
    }
}

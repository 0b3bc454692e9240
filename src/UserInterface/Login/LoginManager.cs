/*
 * Drives a UI Toolkit login screen. Awake loads configuration, looks up the screen's elements,
 * wires the buttons, restores a remembered email and starts applying the saved language. A login
 * click checks the inputs, locks the form, shows the global loading overlay with a simulated
 * progress fill, and runs AuthService.Login as a coroutine. On success the remember-me choice is
 * stored or cleared and the lobby scene loads in the background before activation. On failure the
 * overlay closes, a message from the Errors table is shown and the form unlocks; locale changes
 * from any source refresh the label texts.
 */
using System.Collections;
using Assets.Scripts.Auth;
using Assets.Scripts.Configuration;
using Assets.Scripts.Core;
using Assets.Scripts.Infrastructure.Loading;
using Assets.Scripts.Localization;
using Assets.Scripts.UserInterface.Common;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Assets.Scripts.UserInterface.Login
{
    [RequireComponent(typeof(UIDocument))]
    public class LoginManager : MonoBehaviour
    {
        /// <summary>
        /// If this is left unassigned in the Inspector, Awake takes the UIDocument from the same
        /// GameObject, which RequireComponent makes sure exists.
        /// </summary>
        [SerializeField] private UIDocument uiDocument;
        
        private Label titleLabel;
        private Label emailLabel;
        private TextField emailField;
        private Label passwordLabel;
        private TextField passwordField;
        private Toggle rememberMeToggle;
        private Button forgotPasswordButton;
        private Button loginButton;
        private Label registerQuestionLabel;
        private Button registerButton;
        private Label errorLabel;
        private Button langPlButton;
        private Button langEnButton;

        /// <summary>
        /// Each new error replaces this binding, and its StringChanged subscription moves with it,
        /// so only the latest key can write to errorLabel.
        /// </summary>
        private LocalizedString localizedErrorString;
        /// <summary>
        /// Kept so that a repeated login or either result callback can stop the running
        /// fake-progress loop.
        /// </summary>
        private Coroutine progressRoutine;
        /// <summary>
        /// Loop condition for ProgressFillRoutine; both AuthService callbacks clear it.
        /// </summary>
        private bool loginInProgress;

        private void Awake() {
            ApplicationConfiguration.Load();

            if (uiDocument == null) {
                uiDocument = GetComponent<UIDocument>();
            }

            var root = uiDocument != null ? uiDocument.rootVisualElement : null;
            // Without a root element none of the lookups can work, so the component disables
            // itself and skips all wiring.
            if (root == null) {
                enabled = false;
                return;
            }

            titleLabel = root.Q<Label>(className: "title");
            // The email label is the first element with class "label" and the password label is
            // the second (AtIndex(1)), so their order in the layout decides which is which.
            emailLabel = root.Q<Label>(className: "label");
            emailField = root.Q<TextField>("EmailField");
            passwordLabel = root.Query<Label>(className: "label").AtIndex(1);
            passwordField = root.Q<TextField>("PasswordField");
            rememberMeToggle = root.Q<Toggle>("RememberMeToggle");
            forgotPasswordButton = root.Q<Button>("ForgotPasswordButton");
            loginButton = root.Q<Button>("LoginButton");
            // The register prompt has no name and is found as the first Label whose direct parent
            // has the class "register-row".
            registerQuestionLabel = root.Query<Label>()
                .Where(l => l.parent != null && l.parent.ClassListContains("register-row"))
                .First();
            registerButton = root.Q<Button>("RegisterButton");
            errorLabel = root.Q<Label>("ErrorLabel");
            langPlButton = root.Q<Button>("LangPLButton");
            langEnButton = root.Q<Button>("LangENButton");

            // The language buttons persist their choice, unlike the startup path in
            // ApplySavedLocale.
            if (langPlButton != null) langPlButton.clicked += () => StartCoroutine(SetLocaleAndSave("pl"));
            if (langEnButton != null) langEnButton.clicked += () => StartCoroutine(SetLocaleAndSave("en"));

            if (passwordField != null) {
                passwordField.isPasswordField = true;
                passwordField.maskChar = '*';
            }

            if (rememberMeToggle != null) {
                rememberMeToggle.value = CredentialsStorage.IsRememberMeEnabled;
            }

            // The email is prefilled only when remember-me is on and credentials exist;
            // SetValueWithoutNotify fills it without firing change callbacks.
            if (rememberMeToggle != null && rememberMeToggle.value && CredentialsStorage.HasCredentials) {
                CredentialsStorage.Load(out string storedEmail);
                emailField?.SetValueWithoutNotify(storedEmail);
            }

            errorLabel?.AddToClassList("hidden");

            if (loginButton != null) loginButton.clicked += OnLoginClicked;
            if (forgotPasswordButton != null) forgotPasswordButton.clicked += () => OpenWebUrl("forgot");
            if (registerButton != null) registerButton.clicked += () => OpenWebUrl("register");

            // Subscribed before ApplySavedLocale starts, so the locale it selects also triggers
            // RefreshLoginTexts.
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
            StartCoroutine(ApplySavedLocale());

            // These four elements go through L10n.Apply with their keys, while the labels in
            // RefreshLoginTexts are set directly and set again on every locale change.
            L10n.Apply(titleLabel, "login.title");
            L10n.Apply(forgotPasswordButton, "login.forgot");
            L10n.Apply(loginButton, "login.login");
            L10n.Apply(registerButton, "login.register");
            RefreshLoginTexts();
        }

        private void OnDestroy() {
            LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
            if (localizedErrorString != null) localizedErrorString.StringChanged -= OnErrorStringChanged;
        }

        private void OnLocaleChanged(Locale _) {
            RefreshLoginTexts();
        }

        private void RefreshLoginTexts() {
            // Until a locale is selected the texts from the layout are left in place.
            if (LocalizationSettings.SelectedLocale == null) return;
            
            if (emailLabel != null) emailLabel.text = L10n.UI("login.email");
            if (passwordLabel != null) passwordLabel.text = L10n.UI("login.password");
            if (rememberMeToggle != null) rememberMeToggle.label = L10n.UI("login.remember");
            if (registerQuestionLabel != null) registerQuestionLabel.text = L10n.UI("login.register_cta");
        }

        private IEnumerator ApplySavedLocale() {
            yield return LocalizationSettings.InitializationOperation;
            // Falls back to "en" when no preference is stored, and passes save=false so the
            // startup pass does not write the preference back.
            string savedLanguage = PlayerPrefs.GetString(SettingsService.PrefLanguage, "en");
            yield return SetLocaleInternal(savedLanguage, false);
        }

        private IEnumerator SetLocaleAndSave(string localeCode) {
            yield return SetLocaleInternal(localeCode, true);
        }

        private IEnumerator SetLocaleInternal(string localeCode, bool save)
        {
            yield return LocalizationSettings.InitializationOperation;
            // An unknown code falls back to the "en" locale. If neither exists, the selection
            // stays as it was. With save on, the requested code is stored, not the fallback.
            var locale = LocalizationSettings.AvailableLocales.Locales.Find(l => l.Identifier.Code == localeCode)
                         ?? LocalizationSettings.AvailableLocales.Locales.Find(l => l.Identifier.Code == "en");
            if (locale != null) {
                LocalizationSettings.SelectedLocale = locale;
            }

            if (save) {
                PlayerPrefs.SetString(SettingsService.PrefLanguage, localeCode);
                PlayerPrefs.Save();
            }

            RefreshLoginTexts();
        }

        private void OnLoginClicked() {
            // The email is trimmed and the password is not, so spaces around a password count as
            // part of it.
            string email = (emailField != null ? (emailField.value ?? string.Empty) : string.Empty).Trim();
            string password = passwordField != null ? (passwordField.value ?? string.Empty) : string.Empty;

            // Email is checked first and each check returns, so only one error shows at a time.
            if (string.IsNullOrEmpty(email)) {
                ShowLocalizedError("error_email_required");
                return;
            }

            if (string.IsNullOrEmpty(password)) {
                ShowLocalizedError("error_password_required");
                return;
            }

            // The form is locked for the whole request, and any earlier fill routine is stopped so
            // that two loops never write progress at once.
            SetInteractable(false);
            HideError();
            GlobalLoadingOverlay.Show(L10n.UI("overlay.signing_in"));
            loginInProgress = true;
            if (progressRoutine != null) StopCoroutine(progressRoutine);
            progressRoutine = StartCoroutine(ProgressFillRoutine());

            StartCoroutine(
                AuthService.Login(
                    email,
                    password,
                    onSuccess: _ => {
                        // The toggle is read when the request succeeds; it stays disabled during
                        // the request, so it still holds the value from the moment of the click.
                        if (rememberMeToggle != null && rememberMeToggle.value) {
                            CredentialsStorage.Save(email);
                        } else {
                            CredentialsStorage.Clear();
                        }
                        // The fill loop is ended before the handoff so it cannot overwrite the
                        // progress that FinishAndGoToLobby reports.
                        loginInProgress = false;
                        if (progressRoutine != null) StopCoroutine(progressRoutine);
                        StartCoroutine(FinishAndGoToLobby());
                    },
                    onErrorKey: errorKey => {
                        loginInProgress = false;
                        if (progressRoutine != null) StopCoroutine(progressRoutine);
                        StartCoroutine(FinishWithError(errorKey));
                    }
                )
            );
        }

        private IEnumerator ProgressFillRoutine() {
            float fillValue = 0f;
            while (loginInProgress) {
                // Fills at 80 units per second up to 65, then at 20 per second, and never passes
                // 90. Example: 65/80 is about 0.8 s to reach 65, and 25/20 is 1.25 s more to reach
                // 90, where it waits until the request ends. Unscaled time keeps it moving when
                // timeScale is 0.
                float step = fillValue < 65f ? 80f : 20f;
                fillValue = Mathf.MoveTowards(fillValue, 90f, step * Time.unscaledDeltaTime);
                GlobalLoadingOverlay.SetProgress(fillValue, animate: false);
                yield return null;
            }
        }

        private IEnumerator FinishAndGoToLobby() {
            AsyncOperation operation = SceneManager.LoadSceneAsync(SceneNames.Lobby);
            // With activation held back, Unity stops loading progress at 0.9, so the loop below
            // ends once loading is done and the switch waits until the overlay has finished.
            operation.allowSceneActivation = false;
            GlobalLoadingOverlay.SetTitle(L10n.UI("overlay.loading"));

            while (operation.progress < 0.9f) {
                GlobalLoadingOverlay.SetProgress(operation.progress, animate: true);
                yield return null;
            }

            GlobalLoadingOverlay.CompleteAndHide();
            // Realtime wait, so a timeScale of 0 cannot stall the scene switch.
            yield return new WaitForSecondsRealtime(0.05f);
            operation.allowSceneActivation = true;
        }

        private IEnumerator FinishWithError(string errorKey) {
            // Progress resets to zero, then one frame passes before the overlay is hidden, the
            // error is shown and the form unlocks.
            GlobalLoadingOverlay.SetProgress(0f, animate: false);
            yield return null;
            GlobalLoadingOverlay.HideNow();
            ShowLocalizedError(errorKey);
            SetInteractable(true);
        }

        private void SetInteractable(bool enabled) {
            emailField?.SetEnabled(enabled);
            passwordField?.SetEnabled(enabled);
            rememberMeToggle?.SetEnabled(enabled);
            loginButton?.SetEnabled(enabled);
            forgotPasswordButton?.SetEnabled(enabled);
            registerButton?.SetEnabled(enabled);
            // The language buttons are locked too, so the locale cannot change while a request
            // runs.
            langPlButton?.SetEnabled(enabled);
            langEnButton?.SetEnabled(enabled);
        }

        private void HideError() {
            if (errorLabel == null) return;
            if (!errorLabel.ClassListContains("hidden")) errorLabel.AddToClassList("hidden");
        }

        private void ShowLocalizedError(string key) {
            // The old binding is detached first so a late-loading earlier key cannot overwrite the
            // new message.
            if (localizedErrorString != null) localizedErrorString.StringChanged -= OnErrorStringChanged;

            // Explicit constructor overload to build a LocalizedString pre-wired to a specific Table and Entry Key
            localizedErrorString = new LocalizedString("Errors", key);
            // Subscribing to StringChanged makes the LocalizedString load the entry and report it,
            // so adding this handler is what shows the error.
            localizedErrorString.StringChanged += OnErrorStringChanged;
        }

        private void OnErrorStringChanged(string value) {
            if (errorLabel == null) return;
            errorLabel.text = value;
            // The label is revealed only once localized text arrives, not when the error is
            // requested.
            errorLabel.RemoveFromClassList("hidden");
        }

        private void OpenWebUrl(string path) {
            // Example: with a base URL ending in "/", locale "pl" and path "/forgot", the trims
            // leave exactly one slash at each join, giving base/pl/forgot. Without a selected
            // locale, "en" is used.
            string locale = LocalizationSettings.SelectedLocale != null ? LocalizationSettings.SelectedLocale.Identifier.Code : "en";
            string baseWebUrl = ApplicationConfiguration.WebBaseUrl ?? "https://www.game-portal.example";
            Application.OpenURL($"{baseWebUrl.TrimEnd('/')}/{locale}/{path.TrimStart('/')}");
        }
    }
}

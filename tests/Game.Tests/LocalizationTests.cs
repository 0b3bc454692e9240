/*
 * Checks the L10n helper and the login screen's language handling. It covers key lookups before
 * and after a locale is chosen, relabeling of elements when the locale changes, the language
 * buttons and the choice they save, and a scan of the source files proving that every key they use
 * has English and Polish text in the CSV tables. Each test starts from a reset engine, so no
 * locale is selected until a test picks one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Localization;
using Assets.Scripts.UserInterface.Login;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;
using Xunit;

namespace Game.Tests
{
    public class LocalizationTests
    {
        public LocalizationTests() => TestEngine.Reset();

        static void Select(string code)
        {
            // Picks a locale by its code from the available ones; a code with no matching locale
            // gives null.
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.Find(l => l.Identifier.Code == code);
        }

        static string Selected => LocalizationSettings.SelectedLocale?.Identifier.Code;

        static VisualElement OpenLogin()
        {
            // Builds the Login screen from Resources/UI/Login with its LoginManager, then runs two
            // frames so the manager has started before the root is returned.
            var go = new GameObject("Login");
            var document = go.AddComponent<UIDocument>();
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/Login");
            go.AddComponent<LoginManager>();
            TestEngine.Frames(2);
            return document.rootVisualElement;
        }

        static void Click(VisualElement root, string name)
        {
            // Fails with the button's name as the message when the click is not taken.
            Assert.True(UIInput.Click(root.Q<Button>(name)), name);
            TestEngine.Frames(2);
        }

        [Fact]
        public void UiGivesKeyUntilLocaleSelectedAndForMissingKey()
        {
            Assert.Equal("login.password", L10n.UI("login.password"));
            Select("pl");
            // Before any selection the key itself comes back, and once a locale is selected an
            // unknown key still comes back unchanged.
            Assert.Equal("Hasło", L10n.UI("login.password"));
            Assert.Equal("login.no_such_key", L10n.UI("login.no_such_key"));
        }

        [Fact]
        public void ApplyRelabelsLabelAndButtonAndTooltipsOtherElements()
        {
            VisualElement label = new Label("before"), button = new Button(), box = new VisualElement();
            L10n.Apply(label, "settings.save");
            L10n.Apply(button, "settings.back");
            L10n.Apply(box, "menu.news");
            // Apply before any locale leaves the existing text alone. After each later Select the
            // same elements are relabeled, and a plain element gets a tooltip instead of text.
            Assert.Equal("before", ((Label)label).text);

            Select("en");
            Assert.Equal(("Save", "Back", "News"), (((Label)label).text, ((Button)button).text, box.tooltip));
            Select("pl");
            Assert.Equal(("Zapisz", "Wstecz", "Aktualności"), (((Label)label).text, ((Button)button).text, box.tooltip));
        }

        [Fact]
        public void LanguageButtonsSwitchAndSaveLocaleAndUnknownSavedCodeFallsBackToEnglish()
        {
            // "de" is saved but has no locale, so opening the login screen replaces the earlier
            // Polish selection with English.
            PlayerPrefs.SetString("Pref_Language", "de");
            Select("pl");
            var root = OpenLogin();
            Assert.Equal("en", Selected);
            // The second element with class "label" is the password caption.
            Assert.Equal("Password", root.Query<Label>(className: "label").AtIndex(1).text);

            Click(root, "LangPLButton");
            Assert.Equal(("pl", "pl"), (Selected, PlayerPrefs.GetString("Pref_Language")));
            Assert.Equal("Hasło", root.Query<Label>(className: "label").AtIndex(1).text);
            Assert.Equal("Zaloguj się", root.Q<Button>("LoginButton").text);

            Click(root, "LangENButton");
            Assert.Equal(("en", "en"), (Selected, PlayerPrefs.GetString("Pref_Language")));
        }

        [Fact]
        public void ShownErrorFollowsLocale()
        {
            var root = OpenLogin();
            var error = root.Q<Label>("ErrorLabel");
            Assert.True(error.ClassListContains("hidden"));

            Click(root, "LoginButton");
            Assert.False(error.ClassListContains("hidden"));
            Assert.Equal("Please enter your email address.", error.text);
            Click(root, "LangPLButton");
            Assert.Equal("Podaj adres e-mail.", error.text);
        }

        [Fact]
        public void EveryKeyTheCodeUsesHasBothLanguages()
        {
            string repo = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until it reaches the folder that holds
            // src/Game.csproj.
            while (!File.Exists(Path.Combine(repo, "src", "Game.csproj")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
            }
            var code = new[] { "src", "stubs/GameServer" }
                .Select(d => Path.Combine(repo, d)).Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.cs", SearchOption.AllDirectories))
                .Select(File.ReadAllText).ToList();
            // Captures the quoted key when it is the last argument to L10n.UI, Apply or
            // ApplyTooltip, after at most one simple argument: L10n.Apply(label, "settings.save")
            // yields settings.save.
            var uiKeys = code.SelectMany(t => Regex.Matches(t, @"L10n\.(?:UI|Apply|ApplyTooltip)\((?:[^,()]+,\s*)?""([^""]+)""\)"))
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            // Any quoted literal made of error_ followed by lowercase letters and underscores
            // counts as an error key.
            var errorKeys = code.SelectMany(t => Regex.Matches(t, @"""(error_[a-z_]+)"""))
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            // These two known keys prove the patterns still find matches, so a scan that finds
            // nothing cannot pass as empty.
            Assert.Contains("login.email", uiKeys);
            Assert.Contains("error_invalid_credentials", errorKeys);

            var missing = uiKeys.Where(k => !Complete("UserInterface", k))
                .Concat(errorKeys.Where(k => !Complete("Errors", k))).ToList();
            Assert.Empty(missing);
        }

        // True when the table's row for the key has a non-empty en and pl text.
        static bool Complete(string table, string key)
        {
            var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Localization", table + ".csv"));
            var header = Fields(lines[0]);
            var row = lines.Skip(1).Select(Fields).FirstOrDefault(f => f[0] == key);
            // IndexOf gives -1 for a missing column. The check i > 0 rules that out and also skips
            // the key column, and i < row.Count guards rows with fewer fields.
            return row != null && new[] { "en", "pl" }.All(c => header.IndexOf(c) is int i && i > 0 && i < row.Count && row[i].Length > 0);
        }

        static List<string> Fields(string line)
        {
            // Splits only on commas followed by an even number of quotes, that is, commas outside
            // quoted fields, so a,"b, c",d gives a, then b, c, then d. Quotes are then trimmed and
            // doubled quotes unescaped.
            return Regex.Split(line, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(f => f.Trim('"').Replace("\"\"", "\"")).ToList();
        }
    }
}

/*
 * Drives the in-game HUD: it looks up the health and mana orb fills, their labels and the
 * experience bar once, then redraws them on each Set call. Each setter normalises its inputs the
 * same way before writing, so callers may pass raw values. Any element that was not found is
 * skipped on every update.
 */
using UnityEngine.UIElements;

namespace Assets.Scripts.UserInterface.Game
{
    public class GameHudController
    {
        private VisualElement hpOrbFill;
        private VisualElement manaOrbFill;
        private Label hpOrbText;
        private Label manaOrbText;
        private ProgressBar expBar;

        /// <summary>
        /// A null root leaves every field null, which turns later Set calls into no-ops rather than
        /// exceptions.
        /// </summary>
        public void Initialize(VisualElement root)
        {
            if (root == null)
            {
                return;
            }

            hpOrbFill = root.Q<VisualElement>("HpOrbFill");
            manaOrbFill = root.Q<VisualElement>("ManaOrbFill");
            hpOrbText = root.Q<Label>("HpOrbText");
            manaOrbText = root.Q<Label>("ManaOrbText");
            expBar = root.Q<ProgressBar>("ExpBar");
        }

        public void SetHealth(int current, int max)
        {
            // Forcing max to at least 1 avoids a division by zero and an inverted clamp range; for
            // example SetHealth(150, 100) shows a full orb and "100 / 100", and SetHealth(5, 0)
            // shows "1 / 1".
            max = UnityEngine.Mathf.Max(1, max);
            current = UnityEngine.Mathf.Clamp(current, 0, max);
            if (hpOrbFill != null)
            {
                float ratio = UnityEngine.Mathf.Clamp01(current / (float)max);
                // The fill height is a percentage of its parent, so 30 of 60 gives 50%.
                hpOrbFill.style.height = new StyleLength(new Length(ratio * 100f, LengthUnit.Percent));
            }
            if (hpOrbText != null)
            {
                hpOrbText.text = $"{current} / {max}";
            }
        }

        public void SetMana(int current, int max)
        {
            max = UnityEngine.Mathf.Max(1, max);
            current = UnityEngine.Mathf.Clamp(current, 0, max);
            if (manaOrbFill != null)
            {
                float ratio = UnityEngine.Mathf.Clamp01(current / (float)max);
                manaOrbFill.style.height = new StyleLength(new Length(ratio * 100f, LengthUnit.Percent));
            }
            if (manaOrbText != null)
            {
                manaOrbText.text = $"{current} / {max}";
            }
        }

        public void SetExp(int current, int max)
        {
            max = UnityEngine.Mathf.Max(1, max);
            current = UnityEngine.Mathf.Clamp(current, 0, max);
            if (expBar != null)
            {
                expBar.lowValue = 0;
                expBar.highValue = max;
                expBar.value = current;
                // An empty title keeps the bar free of text.
                expBar.title = string.Empty;
            }
        }
    }
}

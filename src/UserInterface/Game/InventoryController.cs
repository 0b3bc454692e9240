/*
 * Drives a draggable inventory window in a UI Toolkit tree. Initialize looks up named elements
 * under the given root, hides the panel, hooks the open, close and header pointer handlers, and
 * fills the static labels. After that, one inventoryOpen flag controls whether the panel is shown
 * or hidden. While a header drag is active, each pointer move shifts the panel's left and top.
 * SetSilverAmount, SetLevel and SetTotalExp only write text into their value labels, so they have
 * no effect until Initialize has found those labels.
 */
using Assets.Scripts.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UserInterface.Game
{
    public class InventoryController
    {
        /// <summary>
        /// If Initialize receives null, it returns before any lookup, so every element field stays
        /// null and the three public setters do nothing.
        /// </summary>
        private VisualElement root;
        private Button inventoryButton;
        private VisualElement inventoryPanel;
        private VisualElement inventoryHeader;
        private Button inventoryCloseButton;
        private Label inventoryTitleLabel;
        private Label inventoryEquipmentLabel;
        private Label inventoryBagLabel;
        private Label levelLabel;
        private Label levelValueLabel;
        private Label expLabel;
        private Label expValueLabel;
        private Label silverLabel;
        private Label silverValueLabel;
        private ListView inventoryListView;
        /// <summary>
        /// Mirrors the panel's display state. ToggleInventory flips this flag, so it must change
        /// only through SetInventoryOpen to stay in step with the panel's style.
        /// </summary>
        private bool inventoryOpen = false;
        /// <summary>
        /// True from a primary-button press on the header until the next pointer up. Move events
        /// are ignored while it is false.
        /// </summary>
        private bool inventoryDragging = false;

        public void Initialize(VisualElement rootElement)
        {
            root = rootElement;

            if (root == null)
            {
                return;
            }

            // Each lookup is by element name and yields null when no such element exists. A
            // missing element leaves its handlers unhooked and its later style or text writes
            // skipped.
            inventoryPanel = root.Q<VisualElement>("InventoryPanel");
            inventoryHeader = root.Q<VisualElement>("InventoryHeader");
            inventoryTitleLabel = root.Q<Label>("InventoryTitleLabel");
            inventoryEquipmentLabel = root.Q<Label>("InventoryEquipmentLabel");
            inventoryBagLabel = root.Q<Label>("InventoryBagLabel");
            inventoryCloseButton = root.Q<Button>("InventoryCloseButton");
            levelLabel = root.Q<Label>("LevelLabel");
            levelValueLabel = root.Q<Label>("LevelValueLabel");
            expLabel = root.Q<Label>("ExpLabel");
            expValueLabel = root.Q<Label>("ExpValueLabel");
            silverLabel = root.Q<Label>("SilverLabel");
            silverValueLabel = root.Q<Label>("SilverValueLabel");
            inventoryListView = root.Q<ListView>("InventoryListView");
            inventoryButton = root.Q<Button>("InventoryButton");

            if (inventoryPanel != null)
            {
                // Position picking and the ui-block-input class are added to the panel. It starts
                // hidden, matching inventoryOpen's initial false, so the first button click opens
                // it.
                inventoryPanel.pickingMode = PickingMode.Position;
                inventoryPanel.AddToClassList("ui-block-input");
                inventoryPanel.style.display = DisplayStyle.None;
            }

            if (inventoryButton != null)
            {
                inventoryButton.clicked += ToggleInventory;
            }

            if (inventoryCloseButton != null)
            {
                // Close always forces the closed state instead of toggling, so repeated clicks
                // keep the panel closed.
                inventoryCloseButton.clicked += () => SetInventoryOpen(false);
            }

            if (inventoryHeader != null)
            {
                // Pointer down starts a drag, move applies it and up ends it. The three handlers
                // coordinate only through inventoryDragging.
                inventoryHeader.RegisterCallback<PointerDownEvent>(OnInventoryHeaderPointerDown);
                inventoryHeader.RegisterCallback<PointerMoveEvent>(OnInventoryHeaderPointerMove);
                inventoryHeader.RegisterCallback<PointerUpEvent>(OnInventoryHeaderPointerUp);
            }

            L10n.Apply(inventoryTitleLabel, "inventory.title");
            L10n.Apply(inventoryEquipmentLabel, "inventory.equipment");
            L10n.Apply(inventoryBagLabel, "inventory.bag");
            L10n.Apply(silverLabel, "inventory.silver_label");

            // Level and experience get fixed starting text (level 1, zero experience) until
            // SetLevel or SetTotalExp runs. Only the titles and the silver caption go through
            // L10n.
            if (levelLabel != null)
            {
                levelLabel.text = "Lvl:";
            }
            if (levelValueLabel != null)
            {
                levelValueLabel.text = "1";
            }
            if (expLabel != null)
            {
                expLabel.text = "Exp:";
            }
            if (expValueLabel != null)
            {
                expValueLabel.text = "0";
            }
        }

        /// <summary>
        /// Writes the amount as given, so a negative value shows its minus sign, unlike level and
        /// experience, which are clamped.
        /// </summary>
        public void SetSilverAmount(int amount)
        {
            if (silverValueLabel != null)
            {
                silverValueLabel.text = amount.ToString();
            }
        }

        public void SetLevel(int lvl)
        {
            if (levelValueLabel != null)
            {
                // Clamped to at least 1, so SetLevel(0) and SetLevel(-3) both display 1.
                levelValueLabel.text = Mathf.Max(1, lvl).ToString();
            }
        }

        public void SetTotalExp(int totalExp)
        {
            if (expValueLabel != null)
            {
                // Clamped to at least 0, so SetTotalExp(-50) displays 0.
                expValueLabel.text = Mathf.Max(0, totalExp).ToString();
            }
        }

        private void ToggleInventory()
        {
            SetInventoryOpen(!inventoryOpen);
        }

        private void SetInventoryOpen(bool open)
        {
            // The flag changes even when the panel was not found, so toggling still alternates its
            // value.
            inventoryOpen = open;
            if (inventoryPanel != null)
            {
                inventoryPanel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private void OnInventoryHeaderPointerDown(PointerDownEvent evt)
        {
            // Only button 0, the primary button, starts a drag. Other buttons pressed on the
            // header are ignored.
            if (evt.button != 0)
            {
                return;
            }

            if (inventoryPanel == null)
            {
                return;
            }

            inventoryDragging = true;
            // Capturing the pointer keeps move and up events going to the header when the pointer
            // leaves it during a fast drag. Without it, the panel would stop following and the
            // drag could fail to end.
            inventoryHeader.CaptureMouse();
        }

        private void OnInventoryHeaderPointerMove(PointerMoveEvent evt)
        {
            if (!inventoryDragging)
            {
                return;
            }

            if (inventoryPanel == null)
            {
                return;
            }

            // deltaPosition is the pointer movement since the previous move event. Adding it to
            // the current resolved offset moves the panel by the same amount: for example, left
            // 120 with delta.x 5 becomes 125.
            Vector2 delta = evt.deltaPosition;

            float currentLeft = inventoryPanel.resolvedStyle.left;
            float currentTop = inventoryPanel.resolvedStyle.top;

            float newLeft = currentLeft + delta.x;
            float newTop = currentTop + delta.y;

            // Inline left and top override the stylesheet values. The next move reads them back
            // through resolvedStyle, so successive deltas accumulate.
            inventoryPanel.style.left = newLeft;
            inventoryPanel.style.top = newTop;
        }

        private void OnInventoryHeaderPointerUp(PointerUpEvent evt)
        {
            StopInventoryDrag();
        }

        /// <summary>
        /// Returns at once when no drag is active. The capture is released only if the header still
        /// holds it, so a stray pointer up has no effect.
        /// </summary>
        private void StopInventoryDrag()
        {
            if (!inventoryDragging)
            {
                return;
            }

            inventoryDragging = false;

            if (inventoryHeader != null && inventoryHeader.HasMouseCapture())
            {
                inventoryHeader.ReleaseMouse();
            }
        }
    }
}

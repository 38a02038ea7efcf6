/*
 * Tracks whether the pause overlay is open, which item has focus and whether the controls page
 * covers the list, and turns each frame's input into a Command for the caller to act on. Open
 * resets focus and timestamps, Handle drives state while open, and Close ends it. The public times
 * and the FocusMoves counter record when focus or the controls page last changed.
 */
using NorvaLor.Menu;

namespace NorvaLor
{
    /// <summary>
    /// The pause overlay: RESUME, RESTART, CONTROLS and, where there is one,
    /// MAIN MENU.
    /// </summary>
    public sealed class PauseMenu
    {
        public const int ItemCount = 3;
        public const string MainMenuWord = "MAIN MENU";
        public static readonly string[] Words = {"RESUME", "RESTART", "CONTROLS"};
        public static string WordOf(int i) => i >= ItemCount ? MainMenuWord : Words[i];
        /// <summary>
        /// When OnlyResume is set, Count is 1 whatever HasMainMenu says; MainMenu can be reached by
        /// stepping only when Count is 4.
        /// </summary>
        public int Count => OnlyResume ? 1 : HasMainMenu ? 4 : ItemCount;
        public enum Command { None, Resume, Restart, MainMenu }
        public enum Item { Resume, Restart, Controls, MainMenu }

        public bool IsOpen { get; private set; }
        public bool HasMainMenu { get; set; }
        public bool OnlyResume { get; set; }
        public Item Focus { get; private set; }
        public bool ControlsOpen { get; private set; }

        /// <summary>
        /// Starts far in the past, so no change looks recent before the first Open or controls
        /// toggle.
        /// </summary>
        public float ControlsChangedAt { get; private set; } = -1E4f;
        public float OpenedAt { get; private set; } = -1E4f;

        public int FocusMoves { get; private set; }
        public float FocusMovedAt { get; private set; } = -1E4f;

        public void Open(float now)
        {
            IsOpen = true;
            Focus = Item.Resume;
            ControlsOpen = false;
            OpenedAt = now;
            FocusMovedAt = now;
        }

        public void Close()
        {
            IsOpen = false;
            ControlsOpen = false;
        }

        /// <summary>
        /// Per-frame input. step moves the focus one item, wrapping; confirm
        /// acts on the focused item; cancel or pause closes the controls page
        /// if it is open, otherwise closes the menu and resumes.
        /// </summary>
        public Command Handle(int step, bool confirm, bool cancel, bool pause, float now)
        {
            if (!IsOpen)
                return Command.None;
            // The controls page swallows confirm and step; only cancel or pause returns to the
            // list, and that return counts as a focus move.
            if (ControlsOpen)
            {
                if (cancel || pause)
                {
                    ControlsOpen = false;
                    ControlsChangedAt = now;
                    FocusMovedAt = now;
                    FocusMoves++;
                }
                return Command.None;
            }
            // Cancel and pause are checked before confirm, so a frame that has both resumes
            // instead of acting on the focused item.
            if (cancel || pause)
            {
                Close();
                return Command.Resume;
            }
            if (confirm)
                switch (Focus)
                {
                    case Item.Resume: Close(); return Command.Resume;
                    case Item.Restart: Close(); return Command.Restart;
                    case Item.MainMenu: Close(); return Command.MainMenu;
                    // Controls is the only item that reaches this branch; it opens the page and
                    // leaves the menu open.
                    default:
                        ControlsOpen = true;
                        ControlsChangedAt = now;
                        return Command.None;
                }
            if (step != 0)
            {
                int next = MenuModel.Wrap((int)Focus + (step < 0 ? -1 : 1),
                                          Count);
                // With a single item, focus stays where it is and FocusMoves does not change.
                if (Count > 1)
                {
                    Focus = (Item)next;
                    FocusMovedAt = now;
                    FocusMoves++;
                }
            }
            return Command.None;
        }
    }
}

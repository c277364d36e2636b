/*
 * Takes the cursor for a modal screen. Open saves the lock state and visibility, sets
 * MenuInput.Capturing and hides the game's menu cursor; Close restores them. The owned flag makes
 * repeated Open or Close calls no-ops.
 */
using UnityEngine;

namespace RepoClientTools.Game
{
    internal sealed class ModalCursor
    {
        private bool owned;
        private bool previousVisibility;
        private CursorLockMode previousLock;

        public void Open()
        {
            if (owned) return;
            owned = true;
            previousLock = Cursor.lockState;
            previousVisibility = Cursor.visible;
            MenuInput.Capturing = true;
            if (MenuCursor.instance) MenuCursor.instance.OverrideHide(0f);
            Refresh();
        }

        public void Refresh()
        {
            // Does nothing while the application is unfocused, and writes only values that differ.
            if (!owned || !Application.isFocused) return;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        public void Close()
        {
            if (!owned) return;
            owned = false;
            // Marks this frame so input stays blocked until it ends, even though Capturing is
            // cleared.
            MenuInput.SuppressThroughFrame = Time.frameCount;
            MenuInput.Capturing = false;
            Cursor.lockState = previousLock;
            Cursor.visible = previousVisibility;
        }
    }
}

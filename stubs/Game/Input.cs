// Stand-in for the game: its input layer, the cursor manager and the menu cursor.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public enum InputKey { Jump, Crouch, ToggleMap, OptionsMenu, Back }

// Returns what the host set for this frame. The host's Press/Scroll apply to the next frame that runs; movement and look stay zero.
[DefaultExecutionOrder(-1000)]
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    // Host: true while the player types in a text field.
    public bool textInputActive;
    private HashSet<InputKey> pendingKeys = new(), keys = new(), lastKeys = new();
    private float pendingScroll, scroll;

    private void Awake() => instance = this;

    public void Press(InputKey key) => pendingKeys.Add(key);
    public void Scroll(float notches) => pendingScroll = notches;

    private void Update()
    {
        (lastKeys, keys, pendingKeys) = (keys, pendingKeys, lastKeys);
        pendingKeys.Clear();
        (scroll, pendingScroll) = (pendingScroll, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(InputKey key) => Down(key);
    internal bool Down(InputKey key) => keys.Contains(key) && !lastKeys.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyHold(InputKey key) => keys.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyUp(InputKey key) => lastKeys.Contains(key) && !keys.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementX() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementY() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetScrollY() => scroll;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetMovement() => Vector2.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 LookInputGet(out InputDevice device)
    {
        device = null;
        return Vector2.zero;
    }
}

// Keeps the cursor locked and hidden during play. Unlock and PositionSet are only patched, never called, so they keep nothing.
public class CursorManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!SemiFunc.RunIsLevel()) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unlock(float _time) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionSet(Vector2 _position) { }
}

// The game's own menu pointer; nothing reads whether it shows, so Show and OverrideHide keep nothing.
public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() { }

    public void OverrideHide(float _time) { }
}

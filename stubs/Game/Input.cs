// Stand-in for the game: its input layer, the cursor manager and the menu cursor.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public enum InputKey { Jump, Crouch, Grab, Interact, Chat, ToggleMap, OptionsMenu, Back }

// Returns what the host set for this frame. The host's Press/Scroll/Move/Look apply to the next frame that runs.
[DefaultExecutionOrder(-1000)]
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    // Host: true while the player types in a text field.
    public bool textInputActive;
    private HashSet<InputKey> pendingKeys = new(), keys = new(), lastKeys = new();
    private float pendingScroll, scroll;
    private Vector2 pendingMove, move, pendingLook, look;

    private void Awake() => instance = this;

    public void Press(InputKey key) => pendingKeys.Add(key);
    public void Scroll(float notches) => pendingScroll = notches;
    public void Move(Vector2 movement) => pendingMove = movement;
    public void Look(Vector2 delta) => pendingLook = delta;

    private void Update()
    {
        (lastKeys, keys, pendingKeys) = (keys, pendingKeys, lastKeys);
        pendingKeys.Clear();
        (scroll, move, look) = (pendingScroll, pendingMove, pendingLook);
        (pendingScroll, pendingMove, pendingLook) = (0f, Vector2.zero, Vector2.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(InputKey key) => Down(key);
    internal bool Down(InputKey key) => keys.Contains(key) && !lastKeys.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyHold(InputKey key) => keys.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyUp(InputKey key) => lastKeys.Contains(key) && !keys.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementX() => move.x;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementY() => move.y;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetScrollY() => scroll;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetMovement() => move;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 LookInputGet(out InputDevice device)
    {
        device = look != Vector2.zero ? Keyboard.current : null;
        return look;
    }
}

// Keeps the cursor locked and hidden during play, unless unlocked for a while.
public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public Vector2 position;
    private float unlockTimer;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (unlockTimer > 0f) { unlockTimer -= Time.deltaTime; return; }
        if (!SemiFunc.RunIsLevel()) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unlock(float _time)
    {
        unlockTimer = _time;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionSet(Vector2 _position) => position = _position;
}

// The game's own menu pointer: shown for the frames Show is called, unless hidden by OverrideHide.
public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    public bool visible;
    private bool shown;
    private float hideTimer;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => shown = true;

    public void OverrideHide(float _time) => hideTimer = _time;

    private void LateUpdate()
    {
        hideTimer -= Time.deltaTime;
        visible = shown && hideTimer <= 0f;
        shown = false;
    }
}

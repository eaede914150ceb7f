// Stand-in for the game's ZInput: keys and buttons read from sets of what is pressed this frame
// (held, went down, went up), which the caller fills.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public static readonly HashSet<KeyCode> s_keysHeld = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
    public static readonly HashSet<string> s_buttonsHeld = new HashSet<string>();
    public static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
    public static readonly HashSet<string> s_buttonsUp = new HashSet<string>();
    public static bool s_gamepadActive;
    public static Vector3 pointerPosition;

    // Forgets everything pressed, as at the start of a new frame with no input.
    public static void Clear()
    {
        s_keysHeld.Clear();
        s_keysDown.Clear();
        s_buttonsHeld.Clear();
        s_buttonsDown.Clear();
        s_buttonsUp.Clear();
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keysDown.Contains(key);

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_keysHeld.Contains(key) || s_keysDown.Contains(key);

    public static bool GetButtonDown(string name) => s_buttonsDown.Contains(name);

    public static bool GetButton(string name) => s_buttonsHeld.Contains(name) || s_buttonsDown.Contains(name);

    public static bool GetButtonUp(string name) => s_buttonsUp.Contains(name);

    public static bool IsGamepadActive() => s_gamepadActive;
}

// Stand-in for the game's UnifiedPopup: the one popup window, showing the top of a stack of popups.
using System.Collections.Generic;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    public Stack<PopupBase> popupStack = new Stack<PopupBase>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance != null && instance.popupStack.Count > 0;

    public static void Push(PopupBase popup)
    {
        // Only stacks the popup; the game also builds and shows its window.
        if (instance != null)
            instance.popupStack.Push(popup);
    }

    public static void Pop()
    {
        if (instance != null && instance.popupStack.Count > 0)
            instance.popupStack.Pop();
    }

    public static PopupBase Peek() => instance != null && instance.popupStack.Count > 0 ? instance.popupStack.Peek() : null;
}

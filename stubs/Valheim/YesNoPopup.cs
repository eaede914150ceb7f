// Stand-in for the game's YesNoPopup: a popup with Yes and No buttons that run their callbacks.
public class YesNoPopup : PopupBase
{
    public PopupButtonCallback yesCallback;
    public PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true)
        : base(header, text, localizeText)
    {
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }

    public void PressYes() => yesCallback?.Invoke();

    public void PressNo() => noCallback?.Invoke();
}

// Stand-in for the game's PopupBase: one popup (a header and a text) of the unified popup stack,
// plus the callback type its buttons run.
public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string headerText;
    public string bodyText;
    public bool localizeText;

    protected PopupBase(string headerText, string bodyText, bool localizeText)
    {
        this.headerText = headerText;
        this.bodyText = bodyText;
        this.localizeText = localizeText;
    }
}

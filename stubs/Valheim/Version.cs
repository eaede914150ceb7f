// Stand-in for the game's Version: the game's version string.
public static class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => "0.0.0";
}

// Stand-in for the game's Hud: the in-game HUD with the build menu (piece selection, its search
// field), the radial menu and the stamina bar.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public BuildUI m_buildUi = new BuildUI();
    public GameObject m_pieceSelectionWindow;
    public bool m_radialOpen;
    public int m_staminaFlashes;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsPieceSelectionVisible() =>
        instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;

    public static bool InRadial() => instance != null && instance.m_radialOpen;

    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashes++;
    }

    // Redraws the build menu: whether each piece can be built.
    public void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        foreach (BuildUiPieceButton button in GetComponentsInChildren<BuildUiPieceButton>())
            button.UpdateRequirements();
    }
}

// The build menu's parts the HUD exposes: its search field.
public class BuildUI
{
    public bool SearchFieldFocused { get; set; }
}

// Stand-in for the game's BuildUiPieceButton: one piece of the build menu, shown buildable or not.
using UnityEngine;

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece m_piece;
    public bool m_canBuild;

    public void UpdateRequirements()
    {
        Player player = Player.m_localPlayer;
        m_canBuild = player != null && m_piece != null && player.HaveRequirements(m_piece, Player.RequirementMode.CanBuild);
    }
}

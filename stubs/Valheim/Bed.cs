// Stand-in for the game's Bed: sleeping needs a roof, a Piece standing just above.
using UnityEngine;

public class Bed : MonoBehaviour
{
    public bool CheckExposure(Player human)
    {
        foreach (Piece piece in Piece.s_allPieces)
        {
            if (piece == null || piece.gameObject == gameObject)
            {
                continue;
            }
            Vector3 d = piece.transform.position - transform.position;
            if (d.y > 0.5f && d.y < 10f && Mathf.Abs(d.x) < 2f && Mathf.Abs(d.z) < 2f)
            {
                return true;
            }
        }
        if (human != null)
        {
            human.Message(MessageHud.MessageType.Center, "$msg_bedneedroof");
        }
        return false;
    }
}

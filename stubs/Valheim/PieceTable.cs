// Stand-in for the game's PieceTable: a build tool's list of pieces and the skill building with it trains.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
}

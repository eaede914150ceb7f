// Stand-in for the game's SiegeMachine: a siege machine (battering ram, catapult).
using UnityEngine;

public class SiegeMachine : MonoBehaviour
{
}

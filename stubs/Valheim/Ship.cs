// Stand-in for the game's Ship: a ship.
using UnityEngine;

public class Ship : MonoBehaviour
{
}

// Stand-in for the game's Vagon: a cart.
using UnityEngine;

public class Vagon : MonoBehaviour
{
}

// Stand-in for the game's Incinerator: the obliterator, which destroys what is put in it.
using UnityEngine;

public class Incinerator : MonoBehaviour
{
}

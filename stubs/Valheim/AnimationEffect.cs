// Stand-in for the game's AnimationEffect: an animation event on a character's model that spawns an effect
// prefab (a step, a call) at the model.
using UnityEngine;

public class AnimationEffect : MonoBehaviour
{
    public void Effect(GameObject prefab)
    {
        if (prefab != null)
        {
            Instantiate(prefab, transform.position, transform.rotation);
        }
    }
}

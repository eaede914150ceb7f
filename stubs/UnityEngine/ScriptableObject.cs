// Stand-in for Unity's ScriptableObject: a data asset that is an engine object but not on a GameObject.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}

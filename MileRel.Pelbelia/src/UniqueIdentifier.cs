using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// Names the asset a prefab was made from, so an instance can be matched to an Addressables key.
    /// </summary>
    public class UniqueIdentifier : MonoBehaviour
    {
        public string Id;
    }
}

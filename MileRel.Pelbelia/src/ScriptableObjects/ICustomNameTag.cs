/*
 * Custom tag that adds a settable tag name to ICustomTag.
 */
using Newtonsoft.Json;

namespace MileRel.Pelbelia.ScriptableObjects
{
    public interface ICustomNameTag : ICustomTag
    {
        string TagName { get; set; }
    }
}

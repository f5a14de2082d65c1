/*
 * A named custom tag that also carries a set of RichTextTags.
 */
using Newtonsoft.Json;

namespace MileRel.Pelbelia.ScriptableObjects
{
    public interface IWrappedTag : ICustomNameTag, ICustomTag
    {
        RichTextTags Tags { get; set; }
    }
}

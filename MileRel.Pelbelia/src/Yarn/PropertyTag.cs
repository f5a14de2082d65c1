/*
 * Adapts a PropertyDelegate<string> to ICustomTag, so the tag text is read from and written
 * through the delegate each time instead of being held here.
 */
using MileRel.Pelbelia.ScriptableObjects;

namespace MileRel.Pelbelia.Yarn
{
    public class PropertyTag : ICustomTag
    {
        PropertyDelegate<string> ReplacementProperty;
        
        public string ActualName { get => ReplacementProperty.GetValue(); set => ReplacementProperty.SetValue(value); }
        
        public PropertyTag(PropertyDelegate<string> prop)
        {
            ReplacementProperty = prop;
        }

        public string GetFullTag()
        {
            return ActualName;
        }
    }
}

// Stand-in for the Odin inspector attributes written for this build: editor-only, they carry no behaviour.
using System;

namespace Sirenix.OdinInspector
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class FoldoutGroupAttribute : Attribute
    {
        public string GroupName { get; }
        public bool Expanded { get; set; }
        public float Order { get; set; }
        public FoldoutGroupAttribute(string groupName, float order = 0) { GroupName = groupName; Order = order; }
        public FoldoutGroupAttribute(string groupName, bool expanded, float order = 0) : this(groupName, order) { Expanded = expanded; }
    }
}

/*
 * Scans every type in an assembly lazily, yielding those that pass IsDerivedFrom against a base
 * type or that carry a given attribute.
 */
using System;
using System.Collections.Generic;
using MileRel.Extensions.Type;

namespace MileRel.Extensions.Assembly
{
    public static class AssemblyExtensions
    {
        public static IEnumerable<System.Type> GetDerivedTypes(this System.Reflection.Assembly assembly, System.Type baseType, bool includeSelf = false)
        {
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsDerivedFrom(baseType, includeSelf))
                    yield return type;
            }
        }

        public static IEnumerable<System.Type> GetTypesWithAttribute(this System.Reflection.Assembly assembly, System.Type attributeType)
        {
            foreach (var type in assembly.GetTypes())
            {
                // Passing true also matches attributes inherited from base types, and nothing is
                // enumerated until the caller starts iterating.
                if (type.GetCustomAttributes(attributeType, true).Length > 0)
                    yield return type;
            }
        }
    }
}

/*
 * Extends Yarn's IVariableStorage with a list of variable names and a try-style lookup. Its set
 * and remove overloads take flags, defaulting to true, that concern serialized values.
 */
namespace MileRel.Pelbelia.Yarn
{
    using global::Yarn;
    using System.Collections.Generic;

    public interface IExpandedVariableStorage : IVariableStorage
    {
        IEnumerable<string> VariableNames { get; }
        void SetValue(string variableName, global::Yarn.Value value, bool serializeVariable = true);
        bool TryGetValue(string variableName, out Value value);

        void RemoveValue(string variableName, bool includeSerialized = true);
    }
}

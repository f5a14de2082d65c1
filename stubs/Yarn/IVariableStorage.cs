// Stand-in replacement of Yarn Spinner's runtime, written for this build: where a dialogue keeps its variables.
namespace Yarn
{
    /// <summary>Variable names reach the storage as written in the script, with their '$'.</summary>
    public interface IVariableStorage
    {
        Value GetValue(string variableName);
        void SetValue(string variableName, Value value);
        void Clear();
    }
}

// Stand-in replacement of Yarn Spinner's runtime, written for this build: the functions a script can call.
namespace Yarn
{
    using System.Collections.Generic;

    /// <summary>A function whose result the script uses; a null or non-Value result is wrapped.</summary>
    public delegate object ReturningFunction(params Value[] parameters);

    /// <summary>A function called for its effect only; it gives Null to the script.</summary>
    public delegate void Function(params Value[] parameters);

    public class FunctionInfo
    {
        public readonly string name;

        /// <summary>The number of arguments, or -1 for any number.</summary>
        public readonly int paramCount;

        private readonly ReturningFunction returning;
        private readonly Function function;

        internal FunctionInfo(string name, int paramCount, ReturningFunction returning, Function function)
        {
            this.name = name;
            this.paramCount = paramCount;
            this.returning = returning;
            this.function = function;
        }

        public bool returnsValue => returning != null;

        public Value Invoke(params Value[] parameters)
        {
            parameters = parameters ?? new Value[0];
            if (paramCount != -1 && parameters.Length != paramCount)
            {
                throw new YarnException($"Function {name} takes {paramCount} arguments, not {parameters.Length}.");
            }

            if (returning == null)
            {
                function(parameters);
                return Value.NULL;
            }

            object result = returning(parameters);
            return result as Value ?? new Value(result);
        }
    }

    /// <summary>Functions by name (case-sensitive). Registering a name again replaces it.</summary>
    public class Library
    {
        private readonly Dictionary<string, FunctionInfo> functions = new Dictionary<string, FunctionInfo>();

        public FunctionInfo GetFunction(string name)
        {
            if (name != null && functions.TryGetValue(name, out FunctionInfo info))
                return info;
            throw new YarnException($"No function named {name}.");
        }

        public bool FunctionExists(string name) => name != null && functions.ContainsKey(name);

        /// <summary>Copies every function of <paramref name="otherLibrary"/> in, replacing same names.</summary>
        public void ImportLibrary(Library otherLibrary)
        {
            foreach (KeyValuePair<string, FunctionInfo> pair in otherLibrary.functions)
                functions[pair.Key] = pair.Value;
        }

        public void RegisterFunction(string name, int parameterCount, ReturningFunction implementation)
        {
            functions[name] = new FunctionInfo(name, parameterCount, implementation, null);
        }

        public void RegisterFunction(string name, int parameterCount, Function implementation)
        {
            functions[name] = new FunctionInfo(name, parameterCount, null, implementation);
        }
    }
}

/*
 * Replaces a variable-typed Yarn value with that variable's stored value; other values pass
 * through unchanged.
 */
namespace MileRel.Pelbelia.Yarn
{
	internal static class YarnValueExtensions
	{
		public static global::Yarn.Value GetValueIfVariable(this global::Yarn.Value me)
		{
			if (me.type == global::Yarn.Value.Type.Variable)
			{
				return VariableStorage.GetVariable(me.variableName);
			}
			return me;
		}
	}
}

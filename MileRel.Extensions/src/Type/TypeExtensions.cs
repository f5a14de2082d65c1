namespace MileRel.Extensions.Type
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True when type derives from or implements baseType; type itself counts only with includeSelf.
        /// </summary>
        public static bool IsDerivedFrom(this System.Type type, System.Type baseType, bool includeSelf)
        {
            if (type == baseType)
                return includeSelf;

            return baseType.IsAssignableFrom(type);
        }
    }
}

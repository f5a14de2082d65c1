using System;
using System.Reflection;

namespace MileRel.Extensions.ICustomAttributeProvider
{
	/// <summary>
	///     Extension methods for reflection types that can be queried for custom attributes.
	/// </summary>
	public static class ICustomAttributeProviderExtensions
	{
		/// <summary>
		///     Returns an array of custom attributes of the specified type applied to this type
		/// </summary>
		/// <typeparam name="T"> typeof attribute to get </typeparam>
		/// <param name="me"> parent reference representing an attribute provider</param>
		/// <param name="includeInheritedTypes"> should the inherited attributes be included in this query</param>
		/// <returns></returns>
		public static T[] GetCustomAttributes<T>(this System.Reflection.ICustomAttributeProvider me, bool includeInheritedTypes = false)
			where T : Attribute
		{
			// The cast assumes the provider returns an array typed as T, not just an array of
			// objects.
			return (T[])me.GetCustomAttributes(typeof(T), includeInheritedTypes);
		}

		/// <summary>
		/// Checks if this class has an attribute of the given type, and sets output value.
		/// </summary>
		/// <param name="me"></param>
		/// <param name="attributeType"></param>
		/// <param name="attributes"></param>
		/// <returns></returns>
		public static bool HasAttribute(this System.Reflection.ICustomAttributeProvider me , System.Type attributeType , out Attribute[] attributes)
		{
			// A result that is not an Attribute array becomes null here, and reading Length on it
			// then throws.
			attributes = me.GetCustomAttributes(attributeType, true) as Attribute[];
			return attributes.Length > 0;
		}

		/// <summary>
		/// Checks if this class has an attribute of the given type.
		/// </summary>
		/// <param name="me"></param>
		/// <param name="attributeType"></param>
		/// <returns></returns>
		public static bool HasAttribute(this System.Reflection.ICustomAttributeProvider me, System.Type attributeType)
		{
			// Inherited attributes are always searched here, unlike GetCustomAttributes<T>, which
			// defaults to false.
			return (me.GetCustomAttributes(attributeType, true) as Attribute[]).Length > 0;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace MileRel.Extensions.Array
{
	public static class ArrayExtensions
	{
		/// <summary>
		/// Checks if this array contains the specified param
		/// </summary>
		/// <param name="instance"></param>
		/// <param name="param"></param>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public static bool Contains<T>(this T[] instance, T param)
		{
			for (int i = 0; i < instance.Length; i++)
			{
				// The default comparer, as in IndexOf, so a null element is compared, not called.
				if (EqualityComparer<T>.Default.Equals(instance[i], param))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Searches for the specified object and returns the zero-based index of
		/// the first occurrence within the entire <see cref="System.Array"/>.
		/// </summary>
		/// <remarks>
		/// This method performs a linear search;
		/// therefore, this method is an O(n) operation, where n is Length.
		/// </remarks>
		/// <param name="instance">The one-dimensional, zero-based <see cref="System.Array"/> to search</param>
		/// <param name="param">The object to locate in array</param>
		/// <returns></returns>
		public static int IndexOf<T>(this T[] instance, T param)
		{
			EqualityComparer<T> equalityComparer = EqualityComparer<T>.Default;
			for (int i = 0; i < instance.Length; i++)
			{
				if (equalityComparer.Equals(instance[i], param))
					return i;
			}

			return -1;
		}

		/// <summary>
		/// It detaches the element from the array and insert to destinationIndex
		/// </summary>
		/// <param name="me">Array to reorder</param>
		/// <param name="initialIndex">Current index of T in the array</param>
		/// <param name="destinationIndex">New index position of T</param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public static T[] Reorder<T>(this T[] me, int initialIndex, int destinationIndex)
		{
			// Both indices must lie in 0..Length-1. Equal indices pass the check and leave the
			// array unchanged.
			if (initialIndex < 0 || initialIndex >= me.Count() || destinationIndex < 0 || destinationIndex >= me.Count())
			{
				throw new Exception("The given index is out of bounds.");
			}

			T store = me[initialIndex];

			// Elements between the two indices shift by one toward the vacated slot. For example,
			// moving index 3 to 1 in [a,b,c,d] shifts b and c right and gives [a,d,b,c].
			if (initialIndex > destinationIndex)
			{
				for (int i = initialIndex; i > destinationIndex; i--)
				{
					me[i] = me[i - 1];
				}
			}
			else
			{
				for (int i = initialIndex; i < destinationIndex; i++)
				{
					me[i] = me[i + 1];
				}
			}

			me[destinationIndex] = store;

			// The array passed in is changed in place, and the same instance is returned.
			return me;
		}

		/// <summary>
		/// Appends two arrays together and returns new array
		/// </summary>
		/// <param name="lhs"></param>
		/// <param name="rhs"></param>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public static T[] Append<T>(this T[] lhs, T[] rhs) {
			// A new array is always built, and neither input is modified. For example, lengths 2
			// and 3 give a result of length 5, with rhs starting at index 2.
			T[] arr = new T[lhs.Length + rhs.Length];
			lhs.CopyTo(arr,0);
			rhs.CopyTo(arr,lhs.Length);
			return arr;
		}
	}
}

/*
 * Copies a quaternion's x, y, z and w to and from a Vector4 in the same order.
 */
using UnityEngine;

namespace MileRel.Extensions.Quaternion
{
	public static class QuaternionExtensions
	{
		public static Vector4 ToVector4(this UnityEngine.Quaternion me)
		{
			return new Vector4(me.x, me.y, me.z, me.w);
		}
		public static UnityEngine.Quaternion FromVector4(this UnityEngine.Quaternion me, Vector4 vec)
		{
			// The fields are set on a copy of the receiver, so only the returned value carries
			// them.
			me.x = vec.x;
			me.y = vec.y;
			me.z = vec.z;
			me.w = vec.w;
			return me;
		}
	}
}

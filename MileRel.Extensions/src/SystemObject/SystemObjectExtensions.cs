using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace MileRel.Extensions.SystemObject
{
	public static class SystemObjectExtensions
	{
		/// <summary>
		/// Serializes two objects and checks if the binaries are the same
		/// This should handle weird references and is incredibly useful for saving data
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="other"></param>
		/// <returns>Returns true if binary serialized are equal n bytes long</returns>
		public static bool IsBinaryEqualTo(this object obj, object other)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				if (obj == null || other == null)
				{
					// Two nulls count as equal, and one null against a non-null counts as unequal,
					// without serializing either.
					return (obj == null && other == null);
				}

				var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Clone));
				formatter.Serialize(memoryStream, obj);
				var bytes = memoryStream.ToArray();
				// Clearing the stream lets the second object's bytes be read without the first
				// object's bytes left before them.
				memoryStream.SetLength(0);
				formatter.Serialize(memoryStream, other);
				var otherBytes = memoryStream.ToArray();

				if (bytes.Length != otherBytes.Length)
					return false;

				for (int i = 0; i < bytes.Length; i++)
				{
					if (bytes[i] != otherBytes[i])
						return false;
				}

				return true;
			}
		}
	}
}

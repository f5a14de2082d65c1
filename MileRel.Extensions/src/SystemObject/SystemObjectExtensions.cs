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
		/// <param name="obj1"></param>
		/// <returns>Returns true if binary serialized are equal n bytes long</returns>
		public static bool IsBinaryEqualTo(this object obj, object obj1)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				if (obj == null || obj1 == null)
				{
					// Two nulls count as equal, and one null against a non-null counts as unequal,
					// without serializing either.
					return (obj == null && obj1 == null);
				}

				var binF = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Clone));
				binF.Serialize(memoryStream, obj);
				var b = memoryStream.ToArray();
				// Clearing the stream lets the second object's bytes be read without the first
				// object's bytes left before them.
				memoryStream.SetLength(0);
				binF.Serialize(memoryStream, obj1);
				var b1 = memoryStream.ToArray();

				if (b.Length != b1.Length)
					return false;

				for (int i = 0; i < b.Length; i++)
				{
					if (b[i] != b1[i])
						return false;
				}

				return true;
			}
		}
	}
}

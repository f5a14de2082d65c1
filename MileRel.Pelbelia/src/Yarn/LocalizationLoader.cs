/*
 * Builds a map from line code to localized text, either by parsing a CSV string into
 * YarnLocalizedString rows or by reading a Unity Localization StringTable.
 */
using System.Collections.Generic;
using System.Linq;
using FileHelpers;
using UnityEngine.Localization.Tables;

namespace MileRel.Pelbelia.Yarn
{
	public class LocalizationLoader
	{
		public static Dictionary<string, string> GetStringTableFromString(string csvData)
		{
			var engine = new FileHelperEngine<YarnLocalizedString>();
			var records = engine.ReadString(csvData);
			var stringTable = new Dictionary<string, string>(records.Length);

			foreach (var stringData in records)
			{
				// Indexer assignment means a repeated line code keeps its last row instead of
				// throwing.
				stringTable[stringData.lineCode] = stringData.lineText;
			}

			return stringTable;
		}
		public static Dictionary<string, string> GetStringTable(StringTable asset)
		{
			// ToDictionary throws if two entries share a key.
			return asset.ToDictionary(o => o.Value.Key, s => s.Value.LocalizedValue);
		}
	}
}

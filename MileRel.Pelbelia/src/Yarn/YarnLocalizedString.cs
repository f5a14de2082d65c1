/*
 * One comma-delimited row of a Yarn localization CSV. The header row is skipped, the text and
 * comment may be quoted, and the comment is discarded.
 */
using FileHelpers;

namespace MileRel.Pelbelia.Yarn
{
	[DelimitedRecord(",")]
	[IgnoreFirst(1)]
	public class YarnLocalizedString
	{
		public int lineNumber;
		public string lineCode;
		[FieldQuoted('"')]
		public string lineText;
		[FieldQuoted('"')]
		[FieldValueDiscarded]
		public string comment;
	}
}

using System;

using UnityEngine;

namespace MileRel.Pelbelia.Yarn.CommandParser {
	public class CommandParserParseCommandException : CommandParserException {

		private const string DEFAULT_MESSAGE = "Cannot parse command.";
		/// <summary>
		/// Without a reason, the message reads "Invalid text: &lt;text&gt; (Cannot parse
		/// command.)".
		/// </summary>
		public CommandParserParseCommandException(string text) : this(text, DEFAULT_MESSAGE) {
		}

		public CommandParserParseCommandException(string text, string message) : base(text, message) {
		}

		public CommandParserParseCommandException(string text, string message, Exception innerException) : base(text, message, innerException) {
		}

		/// <summary>
		/// As in the base type, text is unused and the message comes from the serialized info.
		/// </summary>
		protected CommandParserParseCommandException(string text, System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(text, info, context) {
		}
	}
}

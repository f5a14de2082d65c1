using System;

using UnityEngine;

namespace MileRel.Pelbelia.Yarn.CommandParser {
	public class CommandParserParseCommandException : CommandParserException {

		private const string DEFAULT_MESSAGE = "Cannot parse command.";
		public CommandParserParseCommandException(string text) : this(text, DEFAULT_MESSAGE) {
		}

		public CommandParserParseCommandException(string text, string message) : base(text, message) {
		}

		public CommandParserParseCommandException(string text, string message, Exception innerException) : base(text, message, innerException) {
		}

		protected CommandParserParseCommandException(string text, System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(text, info, context) {
		}
	}
}

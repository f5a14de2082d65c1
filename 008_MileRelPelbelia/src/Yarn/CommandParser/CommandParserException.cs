using System;
using FileHelpers;

using UnityEngine;

using MileRel.Extensions;
using Newtonsoft.Json.Linq;
using MileRel.Collections;

namespace MileRel.Pelbelia.Yarn.CommandParser {
	public class CommandParserException : Exception {

		public CommandParserException(string text) : base($"Invalid text: {text}") {
		}

		/// <summary>
		/// The reason goes in parentheses: text "wait x" with message "bad" gives "Invalid text:
		/// wait x (bad)".
		/// </summary>
		public CommandParserException(string text, string message) : base($"Invalid text: {text} ({message})") {
		}

		public CommandParserException(string text, string message, Exception innerException) : base($"Invalid text: {text} ({message})", innerException) {
		}

		/// <summary>
		/// Here text is ignored; the message is restored from the serialized info, not rebuilt from
		/// text.
		/// </summary>
		protected CommandParserException(string text, System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
		}
	}
}

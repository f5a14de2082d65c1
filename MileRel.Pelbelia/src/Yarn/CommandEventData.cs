using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using MileRel.GameSession;
using MileRel.Pelbelia.Yarn.CommandParser;

namespace MileRel.Pelbelia.Yarn
{
    /// <summary>
    /// One command line from the dialogue, with its name and arguments parsed from the text and its
    /// deferral state. Only the text and the delay count are saved.
    /// </summary>
    [Serializable]
    public class CommandEventData : EventData
    {
        [SerializeField] private string text;
        // Negative until the command is deferred. DelayCommand sets it and each line start counts it
        // down.
        [SerializeField] private int delayCount = -1;

        private string parsedText;
        private string commandName;
        private List<CommandArgument> unprocessedArguments;
        private List<CommandArgument> arguments;

        public CommandEventData(string text)
        {
            this.text = text;
        }

        private CommandEventData() { }

        public string Text => text;
        public string CommandName { get { Parse(); return commandName; } }
        public IReadOnlyList<CommandArgument> UnprocessedArguments { get { Parse(); return unprocessedArguments; } }

        /// <summary>
        /// The arguments with their tags expanded by TextPreprocessor, once per text. A bare $name is
        /// not a tag and stays as written.
        /// </summary>
        public IReadOnlyList<CommandArgument> Arguments
        {
            get
            {
                Parse();
                return arguments ??= unprocessedArguments.Select(arg => new CommandArgument(arg.name, TextPreprocessor.PreprocessText(arg.value))).ToList();
            }
        }

        public int DelayCount { get => delayCount; set => delayCount = value; }
        public bool FinishImmediately { get; set; } = true;
        // InstantCommand sets a count of 0, so it counts as delayed and runs at once.
        public bool WasDelayed => delayCount >= 0;

        public void SetText(string text)
        {
            this.text = text;
        }

        public void Finish()
        {
            EventSystem.DispatchEvent(Game.GameSession, "CommandFinished", this);
        }

        public static CommandEventData FromJToken(JToken token)
        {
            return JsonUtility.FromJson<CommandEventData>(token.ToString());
        }

        private void Parse()
        {
            if (unprocessedArguments != null && parsedText == text) return;
            (commandName, unprocessedArguments) = CommandParser.CommandParser.Parse(text);
            parsedText = text;
            arguments = null;
        }
    }
}

// Stand-in replacement of Yarn Spinner's runtime, written for this build: compiled nodes of instructions.
namespace Yarn
{
    using System.Collections.Generic;

    /// <summary>
    /// What an instruction does. Labels, jumps and option destinations name a label of the same
    /// node (operandA, or operandB for AddOption); node names are in operandA.
    /// </summary>
    public enum ByteCode
    {
        /// <summary>A jump target, does nothing (operandA: its name).</summary>
        Label,
        /// <summary>Go to label operandA.</summary>
        JumpTo,
        /// <summary>Pop a label name and go there (after ShowOptions).</summary>
        Jump,
        /// <summary>Show a line: operandA is its "line:" id or, untagged, its text.</summary>
        RunLine,
        /// <summary>Hand the command text operandA to the game.</summary>
        RunCommand,
        /// <summary>Add an option: operandA its id or text, operandB its label.</summary>
        AddOption,
        /// <summary>Offer the options added so far and push the chosen one's label; with none,
        /// go to label operandA, or end the node when it is null.</summary>
        ShowOptions,
        /// <summary>Push string operandA.</summary>
        PushString,
        /// <summary>Push number operandA (float).</summary>
        PushNumber,
        /// <summary>Push bool operandA.</summary>
        PushBool,
        PushNull,
        /// <summary>Pop a value and go to label operandA unless it is true.</summary>
        JumpIfFalse,
        Pop,
        /// <summary>Call function or operator operandA with operandB (int) arguments from the stack.</summary>
        CallFunc,
        /// <summary>Push the value of variable operandA ("$name").</summary>
        PushVariable,
        /// <summary>Pop a value into variable operandA ("$name").</summary>
        StoreVariable,
        /// <summary>End the node with no next node.</summary>
        Stop,
        /// <summary>End the node; the dialogue goes on at node operandA.</summary>
        RunNode,
    }

    public class Instruction
    {
        public ByteCode operation;
        public object operandA;
        public object operandB;

        public Instruction(ByteCode operation, object operandA = null, object operandB = null)
        {
            this.operation = operation;
            this.operandA = operandA;
            this.operandB = operandB;
        }

        public override string ToString() => $"{operation} {operandA} {operandB}".TrimEnd();
    }

    public class Node
    {
        public string name;
        public List<Instruction> instructions = new List<Instruction>();
        public Dictionary<string, int> labels = new Dictionary<string, int>();
    }

    public class Program
    {
        public Dictionary<string, Node> nodes = new Dictionary<string, Node>();

        /// <summary>The text of every tagged line and option, by its "line:" id.</summary>
        internal Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>Adds the other program's nodes and strings; a node whose name this program
        /// already has keeps this program's version.</summary>
        public void Include(Program otherProgram)
        {
            foreach (KeyValuePair<string, Node> pair in otherProgram.nodes)
            {
                if (!nodes.ContainsKey(pair.Key))
                    nodes.Add(pair.Key, pair.Value);
            }

            foreach (KeyValuePair<string, string> pair in otherProgram.strings)
            {
                if (!strings.ContainsKey(pair.Key))
                    strings.Add(pair.Key, pair.Value);
            }
        }
    }
}

// Stand-in replacement of Yarn Spinner's runtime, written for this build: the machine that runs instructions.
namespace Yarn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class Dialogue
    {
        /// <summary>Where one run is: its node, next instruction, value stack and options.</summary>
        private sealed class RunState
        {
            public Program program;
            public string nodeName;
            public int pc;

            /// <summary>The instruction that gave the last step; a loaded run starts there again.</summary>
            public int stepPc;

            /// <summary>Options added and not yet offered: (text or line id, label).</summary>
            public List<KeyValuePair<string, string>> options = new List<KeyValuePair<string, string>>();

            /// <summary>The options of the last step when it was an option set, else null.</summary>
            public List<KeyValuePair<string, string>> stepOptions;

            public readonly Stack<Value> stack = new Stack<Value>();
            public Value lastValue;

            /// <summary>True until the first step of a loaded run, which repeats a step already counted.</summary>
            public bool resumed;
        }

        private IEnumerable<RunnerResult> Execute(RunState s, bool markAsVisited)
        {
            if (!s.program.nodes.TryGetValue(s.nodeName, out Node node))
                throw new YarnException($"No node named {s.nodeName}.");

            while (true)
            {
                if (s.pc >= node.instructions.Count)
                {
                    yield return Complete(s, node, null, markAsVisited);
                    yield break;
                }

                Instruction instruction = node.instructions[s.pc];
                switch (instruction.operation)
                {
                    case ByteCode.RunLine:
                        s.stepPc = s.pc++;
                        s.stepOptions = null;
                        string text = Resolve(s, (string)instruction.operandA, out string lineId);
                        yield return new LineResult(new Line(text, lineId));
                        s.resumed = false;
                        break;

                    case ByteCode.RunCommand:
                        s.stepPc = s.pc++;
                        s.stepOptions = null;
                        yield return new CommandResult(new Command((string)instruction.operandA));
                        s.resumed = false;
                        break;

                    case ByteCode.ShowOptions:
                        if (s.options.Count == 0)
                        {
                            if (instruction.operandA is string fallback)
                            {
                                s.pc = LabelIndex(node, fallback);
                                break;
                            }

                            yield return Complete(s, node, null, markAsVisited);
                            yield break;
                        }

                        s.stepPc = s.pc;
                        List<KeyValuePair<string, string>> offered = s.stepOptions = s.options;
                        s.options = new List<KeyValuePair<string, string>>();
                        int chosen = -1;
                        var texts = offered.Select(o => Resolve(s, o.Key, out _)).ToList();
                        yield return new OptionSetResult(new Options(texts), index =>
                        {
                            if (index < 0 || index >= offered.Count)
                                throw new YarnException($"There is no option {index}; there are {offered.Count}.");
                            chosen = index;
                        });
                        s.resumed = false;
                        if (chosen < 0)
                            throw new YarnException("The dialogue went on before an option was chosen.");
                        s.stack.Push(new Value(offered[chosen].Value));
                        s.pc++;
                        break;

                    case ByteCode.Stop:
                        yield return Complete(s, node, null, markAsVisited);
                        yield break;

                    case ByteCode.RunNode:
                        yield return Complete(s, node, (string)instruction.operandA, markAsVisited);
                        yield break;

                    default:
                        try
                        {
                            Step(s, node, instruction);
                        }
                        catch (YarnException e)
                        {
                            throw new YarnException($"Node {node.name}, instruction {s.pc} ({instruction}): {e.Message}");
                        }

                        break;
                }
            }
        }

        private RunnerResult Complete(RunState s, Node node, string nextNode, bool markAsVisited)
        {
            s.stepPc = s.pc;
            s.stepOptions = null;
            if (markAsVisited && !s.resumed)
                visited[node.name] = VisitCount(node.name) + 1;
            return new NodeCompleteResult(nextNode);
        }

        /// <summary>The text for a line or option key: the string table's for a tagged one, else the key itself.</summary>
        private string Resolve(RunState s, string key, out string lineId)
        {
            if (GetStringTable().TryGetValue(key, out string text) || s.program.strings.TryGetValue(key, out text))
            {
                lineId = key;
                return text;
            }

            lineId = null;
            return key;
        }

        private static int LabelIndex(Node node, string label)
        {
            if (label != null && node.labels.TryGetValue(label, out int index))
                return index;
            throw new YarnException($"No label {label}.");
        }

        private static Value Pop(RunState s)
        {
            if (s.stack.Count == 0)
                throw new YarnException("The value stack is empty.");
            return s.stack.Pop();
        }

        /// <summary>Runs one instruction that gives no step.</summary>
        private void Step(RunState s, Node node, Instruction instruction)
        {
            switch (instruction.operation)
            {
                case ByteCode.JumpTo:
                    s.pc = LabelIndex(node, (string)instruction.operandA);
                    return;
                case ByteCode.Jump:
                    s.pc = LabelIndex(node, Pop(s).AsString);
                    return;
                case ByteCode.JumpIfFalse:
                    s.pc = Pop(s).AsBool ? s.pc + 1 : LabelIndex(node, (string)instruction.operandA);
                    return;
                case ByteCode.AddOption:
                    s.options.Add(new KeyValuePair<string, string>((string)instruction.operandA, (string)instruction.operandB));
                    break;
                case ByteCode.PushString:
                    s.stack.Push(new Value((string)instruction.operandA));
                    break;
                case ByteCode.PushNumber:
                    s.stack.Push(new Value(Convert.ToSingle(instruction.operandA)));
                    break;
                case ByteCode.PushBool:
                    s.stack.Push(new Value((bool)instruction.operandA));
                    break;
                case ByteCode.PushNull:
                    s.stack.Push(Value.NULL);
                    break;
                case ByteCode.Pop:
                    s.lastValue = Pop(s);
                    break;
                case ByteCode.PushVariable:
                    // The storage's own object: functions that change an argument change the variable.
                    s.stack.Push(variableStorage.GetValue((string)instruction.operandA) ?? Value.NULL);
                    break;
                case ByteCode.StoreVariable:
                    s.lastValue = Pop(s);
                    if (storeVariables)
                        variableStorage.SetValue((string)instruction.operandA, s.lastValue);
                    break;
                case ByteCode.CallFunc:
                    int count = Convert.ToInt32(instruction.operandB);
                    var arguments = new Value[count];
                    for (int i = count - 1; i >= 0; i--)
                        arguments[i] = Pop(s);
                    s.stack.Push(Call((string)instruction.operandA, arguments) ?? Value.NULL);
                    break;
                case ByteCode.Label:
                    break;
                default:
                    throw new YarnException($"Cannot run {instruction.operation} here.");
            }

            s.pc++;
        }

        /// <summary>An operator, or else the library's function of that name.</summary>
        private Value Call(string name, Value[] a)
        {
            switch (name)
            {
                case "+":
                    return a[0].type == Value.Type.String || a[1].type == Value.Type.String
                        ? new Value(a[0].AsString + a[1].AsString)
                        : new Value(a[0].AsNumber + a[1].AsNumber);
                case "-": return new Value(a[0].AsNumber - a[1].AsNumber);
                case "*": return new Value(a[0].AsNumber * a[1].AsNumber);
                case "/": return new Value(a[0].AsNumber / a[1].AsNumber);
                case "%": return new Value(a[0].AsNumber % a[1].AsNumber);
                case "==": return new Value(a[0].Equals(a[1]));
                case "!=": return new Value(!a[0].Equals(a[1]));
                case "<": return new Value(a[0] < a[1]);
                case "<=": return new Value(a[0] <= a[1]);
                case ">": return new Value(a[0] > a[1]);
                case ">=": return new Value(a[0] >= a[1]);
                case "&&": return new Value(a[0].AsBool && a[1].AsBool);
                case "||": return new Value(a[0].AsBool || a[1].AsBool);
                case "^": return new Value(a[0].AsBool ^ a[1].AsBool);
                case "!": return new Value(!a[0].AsBool);
                case "u-": return new Value(-a[0].AsNumber);
                default: return library.GetFunction(name).Invoke(a);
            }
        }
    }
}

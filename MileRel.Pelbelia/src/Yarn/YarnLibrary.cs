/*
 * Registers named functions with the Yarn dialogue library so dialogue scripts can call into the
 * game. The functions cover event dispatch, scene loading, randomness, time-of-day checks,
 * inventory and shop queries, dialogue control, string helpers, version comparison, and named
 * arrays and priority queues. A single lazily created instance does all registration in its
 * constructor. Each registration pairs a script-visible name with an expected argument count,
 * where -1 accepts any number, and a handler that takes the script's arguments as a Value array.
 * Most handlers forward to global managers such as DialogueManager, InventoryManager, WorldManager
 * and Settings. The array and queue handlers read and write storage looked up by name, so their
 * contents persist between script calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using MileRel.Extensions.IList;
using MileRel.GameSession;
using MileRel.Versioning;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Yarn;
using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;

namespace MileRel.Pelbelia.Yarn
{
    /// <summary>
    /// Library of game-specific Yarn functions, reached through the static Instance property rather
    /// than constructed directly.
    /// </summary>
    public class YarnLibrary : Library
    {
        /// <summary>
        /// Backing field for Instance; it stays null until the first read of Instance.
        /// </summary>
        private static YarnLibrary _Instance;


        public static YarnLibrary Instance
        {
            get
            {
                // The first read of Instance builds the object, which runs every RegisterFunction
                // call in the constructor; later reads reuse that object, so registration happens
                // once per instance.
                if (_Instance == null)
                {
                    _Instance = new YarnLibrary();
                }

                return _Instance;
            }
        }
        
        /// <summary>
        /// Protected default constructor.
        /// </summary>
        protected YarnLibrary()
        {
            // DispatchEvent sends the named event with no payload; DispatchEventToTarget wraps the
            // null in an EventData<Value>.
            RegisterFunction("DispatchEvent", 1, (parameters) => { DispatchEventToTarget(parameters[0], null); });
            RegisterFunction("DispatchEventOnClick", 1, parameters =>
            {
                // Instead of dispatching at once, this hands the dispatch to an EventRoutine on
                // the game session that is tied to the LineStarted event, so the event fires in
                // step with dialogue lines rather than during the function call.
                EventRoutine.Create(Game.GameSession, (Events)"LineStarted", () => DispatchEventToTarget(parameters[0]), false);
            });
            RegisterFunction("DispatchEventData", 2,
                (parameters) => { DispatchEventToTarget(parameters[0], parameters[1]); });

            RegisterFunction("LoadScene", 1, (parameters) =>
            {
                // The scene name goes through GetValueIfVariable, so a script may pass a variable
                // holding the name. WaitForCompletion blocks until the load finishes, so the
                // script resumes only after the scene is loaded.
                Addressables.LoadSceneAsync(parameters[0].GetValueIfVariable().AsString,LoadSceneMode.Single)
                    .WaitForCompletion();
            });
            RegisterFunction("LoadSceneAdditive", 1, parameters =>
            {
                // Same as LoadScene, but the new scene is added alongside those already loaded
                // instead of replacing them.
                Addressables.LoadSceneAsync(parameters[0].GetValueIfVariable().AsString,LoadSceneMode.Additive)
                    .WaitForCompletion();
            });
            
            RegisterFunction("IsGalleryScene",0, (parameters) =>
            {
                // True whenever a gallery originating state has been stored by the save system.
                return new Value(SaveGameManager.GalleryOriginatingState != null);
            });
            
            // The -1 count lets these take any number of arguments; each handler checks the length
            // itself.
            RegisterFunction("RandomFrom", -1, PickFromRandom);
            RegisterFunction("RandomFromWithIndex", -1, PickFromRandomWithIndex);
            RegisterFunction("SelectIndexFrom", -1, SelectIndexFrom);
            RegisterFunction("RandomInt", 2, RandomInt);
            RegisterFunction("RandomFloat", 2, RandomFloat);

            RegisterFunction("IsMorning", 0, Morning);
            RegisterFunction("IsAfternoon", 0, Afternoon);
            RegisterFunction("IsNight", 0, Night);

            RegisterFunction("IsPassingTime", 0, PassingTime);

            RegisterFunction("StartDialogue", -1, StartDialogue);

            RegisterFunction("Max", -1, Max);
            RegisterFunction("Min", -1, Min);
            RegisterFunction("ClampOver", 2, ClampOver);
            RegisterFunction("ClampUnder", 2, ClampUnder);

            // Command joins all arguments into one command, Commands sends each argument as its
            // own command, and InstantCommand is Command with DelayCount set to 0.
            RegisterFunction("Command", -1, Command);
            RegisterFunction("Commands", -1, Commands);
            RegisterFunction("InstantCommand", -1, InstantCommand);
            
            RegisterFunction("ExecuteStatement", -1, ExecuteStatement);
            RegisterFunction("ExecuteLine", -1, ExecuteLine);
            RegisterFunction("ExecuteRaw", -1, ExecuteRaw);
            RegisterFunction("ExecuteNode", -1, ExecuteNode);
            RegisterFunction("ExecuteExistingNode", -1, ExecuteExistingNode);

            // Var concatenates every argument's string form, with no separator.
            RegisterFunction("Var", -1, VarToString);
            RegisterFunction("FromString", 1, VarFromString);

            RegisterFunction("NodeExists", 1, NodeExists);
            
            RegisterFunction("IsCharacterActive", 1, IsCharacterActive);
            
            RegisterFunction("ItemCount", 1, ItemCount);
            RegisterFunction("HasItem", 1, HasItem);
            RegisterFunction("SelectedItem", 0, SelectedItem);
            RegisterFunction("ItemDisplayName", 1, ItemDisplayName);

            RegisterFunction("ShopItemCount", 2, ShopItemCount);
            RegisterFunction("ShopHasItem", 2, ShopHasItem);
            RegisterFunction("ShopDisplayName", 1, ShopDisplayName);

            RegisterFunction("YarnArray", -1, YarnArray);
            RegisterFunction("YarnArraySize", -1, YarnArraySize);
            RegisterFunction("RemoveArray", 1, RemoveArray);
            RegisterFunction("ArrayRandomFrom", 1, ArrayRandomFrom);
            RegisterFunction("ArrayAddTo", -1, ArrayAddTo);
            RegisterFunction("ArrayRemoveAll", -1, ArrayRemoveAll);
            RegisterFunction("ArrayRemoveFrom", -1, ArrayRemoveFirst);
            RegisterFunction("ArrayIndexOf", 2, ArrayIndexOf);
            RegisterFunction("ArrayContains", 2, ArrayContains);
            RegisterFunction("ArrayRemoveIndex", 2, ArrayRemoveIndexFrom);
            RegisterFunction("ArrayGetIndex", 2, ArrayGetIndexFrom);
            RegisterFunction("ArraySetIndex", 3, ArraySetIndex);
            RegisterFunction("ArrayCount", 1, ArrayCount);
            RegisterFunction("ArrayTransform", -1, ArrayTransform);

            RegisterFunction("YarnPriorityQueue", -1, YarnPriorityQueue);
            RegisterFunction("YarnPriorityQueueSize", -1, YarnPriorityQueueSize);
            RegisterFunction("RemovePriorityQueue", 1, RemovePriorityQueue);
            RegisterFunction("PriorityQueueAddTo", -1, PriorityQueueAddTo);
            RegisterFunction("PriorityQueueCount", 1, PriorityQueueCount);
            RegisterFunction("PriorityQueueApply", -1, PriorityQueueApply);
            
            RegisterFunction("ConvertArrayToPriorityQueue", 2, ConvertArrayToPriorityQueue);

            RegisterFunction("Literal", 1, LiteralString);
            RegisterFunction("FormatString", -1, FormatString);
            RegisterFunction("ExpandString", 1, ExpandString);
            
            RegisterFunction("SplitStringReturnIndex", 3, SplitStringReturnIndex);
            
            RegisterFunction("ChoiceName", 1, ChoiceName);
            RegisterFunction("ChoiceLabel", 1, ChoiceLabel);
            RegisterFunction("ChoiceTagValue", 2, ChoiceTagValue);

            // Both use the parameterless ToLower and ToUpper, which follow the current culture's
            // casing rules.
            RegisterFunction("ToLower", 1, (param) => new Value(param.Front().AsString.ToLower()));
            RegisterFunction("ToUpper", 1, (param) => new Value(param.Front().AsString.ToUpper()));
            
            RegisterFunction("StringContains", 2, StringContains);
            RegisterFunction("StringReplace", 3, StringReplace);
            RegisterFunction("Clone", 1, Clone);

            RegisterFunction("SavedVersion", 0, SavedVersion);
            RegisterFunction("SavedVersionLessThan", 1, SavedVersionLessThan);
            RegisterFunction("SavedVersionLessThanOrEqualTo", 1, SavedVersionLessThanOrEqualTo);
            RegisterFunction("CurrentVersion", 0, CurrentVersion);

            RegisterFunction("CurrentNodeName", 0, CurrentNodeName);

            RegisterFunction("Cat", -1, Cat);
            RegisterFunction("Cond", 3, Cond);

            RegisterFunction("PlayerPref", 1, PlayerPref);

            RegisterFunction("GetCharacterColor", 1, GetCharacterColor);
            RegisterFunction("GetCharacterNode", 1, GetCharacterNode);
            RegisterFunction("ColorTextToCharacter", 2, ColorTextToCharacter);

            RegisterFunction("GetLineByTag", 1, GetLineByTag);

            RegisterFunction("Version", 1, CreateVersion);
        }

        /// <summary>
        /// With one argument, the version is parsed from its string. Otherwise the first two
        /// numbers are major and minor, and build and revision default to -1 when absent. For
        /// example, (1, 2.9) gives major 1, minor 2, build -1 and revision -1, because the casts
        /// truncate.
        /// </summary>
        private Value CreateVersion(Value[] parameters)
        {
            if (parameters.Length == 1)
            {
                return new Value(new UnityApplicationVersion(parameters.Front().AsString));
            }
            
            int major = (int) parameters[0].numberValue;
            int minor = (int) parameters[1].numberValue;
            int build = (int)(parameters.Length >= 3 ? parameters[2].numberValue : -1);
            int revision = (int)(parameters.Length >= 4 ? parameters[3].numberValue : -1);
            
            return new Value(new UnityApplicationVersion(major, minor, build, revision));
        }

        private Value GetLineByTag(Value[] parameters)
        {
            string tag = parameters.Front().AsString;

            // A leading '#' is stripped, so "#line:intro" and "line:intro" look up the same key.
            if (tag.StartsWith('#'))
            {
                tag = tag.Remove(0, 1);
            }
            
            var table = DialogueManager.Instance.Dialogue.GetStringTable();

            // When the tag is missing, TryGetValue leaves line null and the result is a Value
            // built from null.
            table.TryGetValue(tag, out var line);
            return new Value(line);
        }

        private Value ColorTextToCharacter(Value[] parameters)
        {
            // When no settings exist for the character, the text comes back uncoloured.
            CharacterSettings character = Settings.GetCharacterSettings(parameters[0].AsString);
            if (character)
            {
                return new Value(character.ColorTextToCharacter(parameters[1].AsString));
            }

            return new Value(parameters[1].AsString);
        }

        private Value GetCharacterNode(Value[] parameters)
        {
            CharacterSettings character = Settings.GetCharacterSettings(parameters[0].AsString);
            if (character)
            {
                if (character.ActiveNode != null)
                {
                    // The optional second argument skips the active check. Because && binds
                    // tighter than ||, the condition reads as ignore OR (instance exists AND
                    // instance is active in the hierarchy).
                    bool ignoreCharacterActive = parameters.Length > 1 ? parameters[1].AsBool : false;
                    if (ignoreCharacterActive || character.ActiveNode.CharacterInstance&&
                        character.ActiveNode.CharacterInstance.activeInHierarchy)
                    {
                        return new Value(character.ActiveNode.NodeName);
                    }
                }


            }

            // An empty Value is returned for an unknown character, a character with no ActiveNode,
            // or an inactive instance when the check is not skipped.
            return new Value();
        }

        private Value GetCharacterColor(Value[] parameters)
        {
            CharacterSettings character = Settings.GetCharacterSettings(parameters[0].AsString);
            if (character)
            {
                // ColorUtility.ToHtmlStringRGBA gives eight hex digits with no leading '#'; opaque
                // red becomes "FF0000FF".
                return new Value(ColorUtility.ToHtmlStringRGBA(character.NameColor));
            }

            return new Value();
        }

        private Value StringReplace(Value[] parameters)
        {
            // string.Replace with string arguments is ordinal and replaces every occurrence. An
            // empty search string makes it throw ArgumentException.
            return new Value(parameters[0].AsString.Replace(parameters[1].AsString, parameters[2].AsString));
        }

        private Value StringContains(Value[] parameters)
        {
            // Ordinal, case-sensitive substring test.
            return new Value(parameters[0].AsString.Contains(parameters[1].AsString));
        }

        private Value CurrentNodeName(Value[] parameters)
        {
            return new Value(DialogueManager.Instance.CurrentNodeName);
        }

        private Value SavedVersionLessThan(Value[] parameters)
        {
            // The saved version comes from WorldManager, and the argument is parsed as a version
            // string. The comparison uses UnityApplicationVersion's own < operator.
            UnityApplicationVersion current = WorldManager.Instance.SavedVersion;
            UnityApplicationVersion other = new UnityApplicationVersion(parameters.Front().AsString);

            return new Value(current < other);
        }
        
        private Value SavedVersionLessThanOrEqualTo(Value[] parameters)
        {
            UnityApplicationVersion current = WorldManager.Instance.SavedVersion;
            UnityApplicationVersion other = new UnityApplicationVersion(parameters.Front().AsString);

            return new Value(current <= other);
        }

        private Value SavedVersion(Value[] parameters)
        {
            return new Value(WorldManager.Instance.SavedVersion);
        }
        
        private Value CurrentVersion(Value[] parameters)
        {
            return new Value(GameGlobals.CurrentVersion);
        }
        
        private Value IsCharacterActive(Value[] parameters)
        {
            string character = parameters.Front().AsString;

            // A character counts as active when PoseManager finds a node holding that character.
            return new Value(PoseManager.GetNodeWithCharacter(character) != null);
        }

        private Value ShopDisplayName(Value[] parameters)
        {
            string shopName = parameters.Front().AsString;
            string output = string.Empty;

            // An unknown shop name yields an empty string rather than null.
            if (Settings.ShopMap.TryGetValue(shopName, out var shop))
            {
                output = shop.DisplayName;
            }

            return new Value(output);
        }

        private Value ShopHasItem(Value[] parameters)
        {
            // The arguments reach TryGetItem in swapped order: the second script argument first,
            // and the first as the trailing argument. ShopItemCount below uses the same order.
            return new Value(InventoryManager.TryGetItem(parameters[1].AsString, out _, parameters[0].AsString));
        }

        private Value ShopItemCount(Value[] parameters)
        {
            if (InventoryManager.TryGetItem(parameters[1].AsString, out InventoryObjectInfo info, parameters[0].AsString))
            {
                // The stack count of the found entry is returned; a missing entry gives 0, as in
                // ItemCount.
                return new Value(info.StackCount);
            }

            return new Value(0);
        }

        public Value SelectedItem(Value[] parameters)
        {
            // This returns a null Value reference, not an empty Value, when nothing is selected.
            if (InventoryManager.SelectedObjectInfo != null)
            {
                return new Value(InventoryManager.SelectedObjectInfo.Name);
            }

            return null;
        }
        
        public Value ItemDisplayName(Value[] parameters)
        {
            string name = parameters.Front().AsString;

            // A missing or empty display name gives a null reference rather than an empty string.
            string displayName = AssetManager.Instance.InventoryObjects.GetItemDisplayName(name);

            if (!string.IsNullOrEmpty(displayName))
            {
                return new Value(displayName);
            }
            
            return null;
        }

        public Value ItemCount(Value[] parameters)
        {
            if (InventoryManager.TryGetItem(parameters[0].AsString, out InventoryObjectInfo info))
            {
                return new Value(info.StackCount);
            }

            return new Value(0);
        }

        public Value Clone(Value[] parameters)
        {
            // Builds a new Value from the first argument.
            return new Value(parameters.Front());
        }


        public Value HasItem(Value[] parameters)
        {
            return new Value(InventoryManager.TryGetItem(parameters[0].AsString, out _));
        }

        public Value VarToString(Value[] parameters)
        {
            string output = "";

             foreach (Value param in parameters)
             {
                 output += param.AsString;
             }
            
            return new Value(output);
        }

        public Value VarFromString(Value[] parameters)
        {
            // The result is whatever TryGetVariable leaves in value, including when the lookup
            // fails.
            VariableStorage.TryGetVariable(parameters.Front().AsString, out Value value);

            return value;
        }

        public Value LiteralString(Value[] parameters)
        {
            // Single throws unless exactly one argument is present; the registration with a count
            // of 1 matches that.
            return new Value(parameters.Single().AsString);
        }

        public Value ExpandString(Value[] parameters)
        {
            // The string is run through TextPreprocessor before being returned.
            return new Value(TextPreprocessor.PreprocessText(parameters.Front().AsString));
        }

        public Value FormatString(Value[] parameters)
        {
            // At least a format string and one argument are required; otherwise the result is
            // null.
            if (parameters.Length <= 1)
            {
                return null;
            }
            
            string formatString = parameters.Front().AsString;
            
            string[] args = new string[parameters.Length - 1];
            for (int i = 0; i < parameters.Length-1; i++)
            {
                args[i] = parameters[i+1].AsString;
            }

            // Every argument is passed as a string, so ("{0}-{1}", "a", "b") gives "a-b". A
            // placeholder index past the supplied arguments makes string.Format throw
            // FormatException.
            return new Value(string.Format(formatString, args));
        }

        public Value ChoiceName(Value[] parameters)
        {
            // The choice name is the text before the first '|', trimmed, so "Go left | Label: L"
            // gives "Go left".
            return new Value(parameters.Front().AsString.Split('|').Front().Trim());
        }
        
        public Value ChoiceLabel(Value[] parameters)
        {
            var param = parameters.Front().AsString;
            const string tagName = "Label";
            return new Value(GetChoiceTagValue(param, tagName));
        }
        
        public Value ChoiceTagValue(Value[] parameters)
        {
            var param = parameters.Front().AsString;
            var tagName = parameters[1].AsString;
            return new Value(GetChoiceTagValue(param, tagName));
        }

        /// <summary>
        /// Finds a tag in a '|'-separated choice string and returns the trimmed text after its
        /// first ':'. The first segment is checked too. Matching is a case-sensitive prefix test,
        /// so tag "Label" also matches "LabelX: 1".
        /// </summary>
        public string GetChoiceTagValue(string param, string tagName)
        {
            foreach (string tag in param.Split('|'))
            {
                string trimmed = tag.Trim();

                if (trimmed.StartsWith(tagName))
                {
                    string[] splitTag = trimmed.Split(':');
                    if (splitTag.Length > 1)
                    {
                        // Only the piece between the first and second colon is returned: "Label:
                        // a:b" gives "a".
                        return splitTag[1].Trim();
                    }
                    // The search stops at the first segment that matches, so a matching segment
                    // without a colon gives null even if a later one has a value.
                    break;
                }
            }
            
            return null;
        }
        
        public Value SplitStringReturnIndex(Value[] parameters)
        {
            string value = parameters.Front().AsString;

            if (!string.IsNullOrEmpty(value))
            {
                // Every character of the second argument is a separator, so "a,b;c" split by ",;"
                // gives ["a", "b", "c"], and index 2 returns "c". A null separator string makes
                // Split break on whitespace.
                string[] splitString = value.Split(parameters[1].AsString?.ToCharArray());

                int offset = (int) parameters[2].AsNumber;

                if (offset >= 0 && offset < splitString.Length)
                {
                    value = splitString[offset];
                }
                else
                {
                    // An out-of-range index is logged, and the unsplit input is returned
                    // unchanged.
                    Debug.LogError("Invalid index: " + offset);
                }
                
            }

            return new Value(value);
        }

        /// <summary>
        /// Arguments are joined with a space before each one, so ("move", "Bob") produces " move
        /// Bob", with a leading space. The output is therefore empty only when no arguments are
        /// given.
        /// </summary>
        public void Command(Value[] parameters)
        {
            string output = "";

            
            foreach (Value param in parameters)
            {
                output += " " + param.AsString;
            }

            if (string.IsNullOrEmpty(output))
            {
                return;
            }

            CommandEventData data = new CommandEventData(output);

            if (Debug.isDebugBuild)
            {
                Debug.Log("Command Func: " + output);
            }

            data.FinishImmediately = false;
            // The command is not run here. It goes to the DialogueManager's GameObject as a
            // "CommandResult" event, and FinishImmediately is false.
            EventSystem.DispatchEvent(DialogueManager.Instance.gameObject, "CommandResult", data);
        }
        
        public void InstantCommand(Value[] parameters)
        {
            string output = "";

            
            foreach (Value param in parameters)
            {
                output += " " + param.AsString;
            }

            if (string.IsNullOrEmpty(output))
            {
                return;
            }

            CommandEventData data = new CommandEventData(output);

            if (Debug.isDebugBuild)
            {
                Debug.Log("Command Func: " + output);
            }

            data.FinishImmediately = false;
            // DelayCount is set to 0 here; that is the only difference from Command.
            data.DelayCount = 0;
            EventSystem.DispatchEvent(DialogueManager.Instance.gameObject, "CommandResult", data);
        }

        /// <summary>
        /// Each argument becomes a separate command without the added leading space, and empty
        /// strings are skipped. Commands are dispatched in argument order.
        /// </summary>
        public void Commands(Value[] parameters)
        {
            foreach (Value param in parameters)
            {
                string output = param.AsString;
                
                if (string.IsNullOrEmpty(output))
                {
                    continue;
                }

                CommandEventData data = new CommandEventData(output);

                
                if (Debug.isDebugBuild)
                {
                    Debug.Log("Command Func: " + output);
                }
                
                data.FinishImmediately = false;
                EventSystem.DispatchEvent(DialogueManager.Instance.gameObject, "CommandResult", data);
            }
        }

        public Value ExecuteStatement(Value[] parameters)
        {
            string output = "";

            foreach (Value param in parameters)
            {
                output += " " + param.AsString;
            }
            
            // As in Command, the joined text carries a leading space and is empty only with no
            // arguments. In that case null is returned instead of calling DialogueManager.
            return string.IsNullOrEmpty(output) ? null : DialogueManager.Instance.ExecuteStatement(output);
        }
        
        public Value ExecuteRaw(Value[] parameters)
        {
            string output = "";

            foreach (Value param in parameters)
            {
                output += " " + param.AsString;
            }
            
            return string.IsNullOrEmpty(output) ? null : DialogueManager.Instance.ExecuteRaw(output);
        }
        
        public Value ExecuteLine(Value[] parameters)
        {
            string output = "";

            foreach (Value param in parameters)
            {
                output += " " + param.AsString;
            }
            
            // ExecuteLine and ExecuteRaw follow the same joining rule and pass the text to their
            // DialogueManager counterparts.
            return string.IsNullOrEmpty(output) ? null : DialogueManager.Instance.ExecuteLine(output);
        }
        
        public Value NodeExists(Value[] parameters)
        {
            return new Value(DialogueManager.Instance.NodeExists(parameters.Front().AsString));
        }
        
        /// <summary>
        /// Each non-empty node name is executed in argument order; empty names are skipped.
        /// </summary>
        public void ExecuteNode(Value[] parameters)
        {
            foreach (Value param in parameters)
            {
                string nodeName = param.AsString;

                if (string.IsNullOrEmpty(nodeName))
                {
                    continue;
                }
            
                DialogueManager.Instance.ExecuteNode(nodeName);
            }
        }
        
        /// <summary>
        /// Like ExecuteNode, but it goes through DialogueManager.ExecuteExistingNode for each
        /// non-empty name.
        /// </summary>
        public void ExecuteExistingNode(Value[] parameters)
        {
            foreach (Value param in parameters)
            {
                string nodeName = param.AsString;

                if (string.IsNullOrEmpty(nodeName))
                {
                    continue;
                }
            
                DialogueManager.Instance.ExecuteExistingNode(nodeName);
            }
        }

        /// <summary>
        /// Starts dialogue once for each argument in order. Unlike ExecuteNode, empty names are not
        /// filtered out.
        /// </summary>
        private void StartDialogue(Value[] parameters)
        {
            foreach (Value param in parameters)
            {
                DialogueManager.Instance.StartDialogue(param.AsString);
            }
        }

        private Value ArrayRandomFrom(Value[] parameters)
        {
            var arr = YarnArrayStorage.GetYarnArrayFromName(parameters.Front().AsString);

            // A missing or empty array gives null.
            return arr?.Count > 0 ? arr[Random.Range(0, arr.Count)] : null;
        }

        private void RemoveArray(Value[] parameters)
        {
            YarnArrayStorage.RemoveYarnArray(parameters.Front().AsString);
        }
        
        private void RemovePriorityQueue(Value[] parameters)
        {
            YarnArrayStorage.RemoveYarnPriorityQueue(parameters.Front().AsString);
        }

        private Value ArrayRemoveIndexFrom(Value[] parameters)
        {
            // The element is removed from the stored list itself and returned. A missing array or
            // an index outside 0..Count-1 gives null and leaves the list unchanged.
            List<Value> arr = YarnArrayStorage.GetYarnArrayFromName(parameters.Front().AsString, out YarnArrayStorage storage);
            int offset = (int)parameters[1].AsNumber;
            Value value = null;
            
            if (arr != null && offset >= 0 && offset < arr.Count)
            {
                value = arr[offset];
                arr.RemoveAt(offset);
            }
            
            return value;
        }

        /// <summary>
        /// Appends the remaining arguments to the named array, creating it if needed, and returns
        /// the new count. A list of 2 with three items added returns 5. Giving only the name
        /// returns -1.
        /// </summary>
        private Value ArrayAddTo(Value[] parameters)
        {
            if (parameters.Length <= 1)
            {
                return new Value(-1);
            }

            List<Value> arr = YarnArrayStorage.GetOrAddYarnArray(parameters.Front().AsString, out YarnArrayStorage _);
            
            for (int i = 1; i < parameters.Length; i++)
            {
                arr.Add(parameters[i]);
            }

            return new Value(arr.Count);
        }
        
        /// <summary>
        /// Takes the queue name, one priority, and at least one item. All items share that
        /// priority, the queue is created when missing, and the new count is returned. Fewer than
        /// three arguments returns -1.
        /// </summary>
        private Value PriorityQueueAddTo(Value[] parameters)
        {
            if (parameters.Length < 3)
            {
                return new Value(-1);
            }

            string name = parameters[0].AsString;
            float priority = parameters[1].AsNumber;
            
            PriorityQueue<Value, float> queue = YarnArrayStorage.GetOrAddYarnPriorityQueue(name, out YarnArrayStorage _);
            
            queue.EnqueueRange(parameters.Skip(2), priority);

            return new Value(queue.Count);
        }

        /// <summary>
        /// Returns the first index whose element Equals the second argument; -1 when the array is
        /// missing or holds no match.
        /// </summary>
        private Value ArrayIndexOf(Value[] parameters)
        {
            IReadOnlyList<Value> arr = YarnArrayStorage.GetYarnArrayFromName(parameters.Front().AsString);

            if (arr == null)
            {
                return new Value(-1);
            }

            Value item = parameters[1];
            
            for (int i = 0; i < arr.Count; i++)
            {
                if (arr[i].Equals(item))
                {
                    return new Value(i);
                }
            }
            
            return new Value(-1);
        }
        
        private Value ArrayContains(Value[] parameters)
        {
            // Reuses ArrayIndexOf, so a missing array also counts as not containing the value.
            Value index = ArrayIndexOf(parameters);

            if (index.AsNumber == -1)
            {
                return new Value(false);
            }

            return new Value(true);
        }

        private Value ArrayCount(Value[] parameters)
        {
            // A missing array has count 0.
            IReadOnlyList<Value> arr = YarnArrayStorage.GetYarnArrayFromName(parameters.Front().AsString);

            if (arr == null)
            {
                return new Value(0);
            }
            
            return new Value(arr.Count);
        }
        private Value PriorityQueueCount(Value[] parameters)
        {
            // A missing queue has count 0, as with ArrayCount.
            PriorityQueue<Value, float> queue = YarnArrayStorage.GetYarnPriorityQueueFromName(parameters.Front().AsString, out YarnArrayStorage _);

            if (queue == null)
            {
                return new Value(0);
            }
            
            return new Value(queue.Count);
        }

        /// <summary>
        /// Arguments are the array name, a registered function name, and an optional target name.
        /// Each element is replaced by the function's result. With a target name, a copy is stored
        /// under that name and transformed, so ("scores", "Clone", "copy") leaves "scores"
        /// untouched.
        /// </summary>
        private void ArrayTransform(Value[] parameters)
        {
            List<Value> arr = YarnArrayStorage.GetYarnArrayFromName(parameters.Front().AsString, out YarnArrayStorage _);

            if (arr == null || arr.Count == 0)
            {
                return;
            }

            string func = parameters[1].AsString;

            if (parameters.Length >= 3)
            {
                string name = parameters[2].AsString;
                // The copy is made before storing so the original list is not shared with the new
                // name.
                arr = new List<Value>(arr);
                YarnArrayStorage.AddYarnArray(name, out YarnArrayStorage _, arr);
            }

            if (FunctionExists(func))
            {
                FunctionInfo info = GetFunction(func);

                // Only functions registered for one argument or for any number can be applied.
                // Others are logged and skipped, though a copy made above stays stored.
                if (info.paramCount != -1 && info.paramCount != 1)
                {
                    Debug.LogError("Function " + func + " takes more than 1 argument.");
                    return;
                }
                
                for (int i = 0; i < arr.Count; i++)
                {
                    arr[i] = info.Invoke(new Value[] {arr[i]});
                }
            }
        }
        
        /// <summary>
        /// Calls a one-argument function on every queued value in dequeue order and discards the
        /// results, so it is useful only for the function's side effects.
        /// </summary>
        private void PriorityQueueApply(Value[] parameters)
        {
            PriorityQueue<Value, float> queue = YarnArrayStorage.GetYarnPriorityQueueFromName(parameters.Front().AsString, out YarnArrayStorage _);

            if (queue == null || queue.Count == 0)
            {
                return;
            }

            string func = parameters[1].AsString;
            
            // Work is done on a clone built from UnorderedItems, so dequeuing does not empty the
            // stored queue.
            PriorityQueue<Value, float> clone = new PriorityQueue<Value, float>(queue.UnorderedItems);

            if (FunctionExists(func))
            {
                FunctionInfo info = GetFunction(func);

                if (info.paramCount != -1 && info.paramCount != 1)
                {
                    Debug.LogError("Function " + func + " takes more than 1 argument.");
                    return;
                }
                
                while (clone.TryDequeue(out Value val, out _))
                {
                    info.Invoke(new Value[] {val});
                }
            }
        }


        private void ConvertArrayToPriorityQueue(Value[] parameters)
        {
            string arrayName = parameters[0].AsString;
            string queueName = parameters[1].AsString;
            
            IReadOnlyList<Value> arr = YarnArrayStorage.GetYarnArrayFromName(arrayName);

            // The queue is created even when the array is missing. When the array exists, the
            // queue is cleared and refilled with every element at priority 0.
            PriorityQueue<Value, float> queue = YarnArrayStorage.GetOrAddYarnPriorityQueue(queueName, out YarnArrayStorage _);
            
            if (arr != null)
            {
                queue.Clear();
                queue.EnqueueRange(arr, 0);
            }
        }

        private void ArrayRemoveAll(Value[] parameters)
        {
            if (parameters.Length <= 1)
            {
                return;
            }
            
            string name = parameters.Front().AsString;

            // The lookup returns the storage holding the name and rewrites name to the key used
            // within that storage.
            YarnArrayStorage storage = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);

            if (storage == null)
            {
                return;
            }
            
            List<Value> arr = storage.GetArray(name);
            
            if (arr == null)
            {
                return;
            }

            for (int i = 1; i < parameters.Length; i++)
            {
                for (int j = 0; j < arr.Count; j++)
                {
                    if (parameters[i].Equals(arr[j]))
                    {
                        arr.RemoveAt(j);
                        // Stepping j back after RemoveAt re-checks the element that shifted into
                        // this slot. Removing "a" from [a, b, a] therefore gives [b].
                        j--;
                    }
                }
            }


            // An array emptied by the removal is deleted from storage altogether.
            if (arr.Count == 0)
            {
                storage.RemoveArray(name);
            }
        }

        /// <summary>
        /// Registered as "ArrayRemoveFrom". Each value argument removes one occurrence, so
        /// repeating a value removes more: (name, a, a) on [a, a, b] leaves [b].
        /// </summary>
        private void ArrayRemoveFirst(Value[] parameters)
        {
            if (parameters.Length <= 1)
            {
                return;
            }
            
            string name = parameters.Front().AsString;

            YarnArrayStorage storage = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);

            if (storage == null)
            {
                return;
            }
            
            List<Value> arr = storage.GetArray(name);
            
            if (arr == null)
            {
                return;
            }

            for (int i = 1; i < parameters.Length; i++)
            {
                // Only the first matching element of each value is removed.
                for (int j = 0; j < arr.Count; j++)
                {
                    if (parameters[i].Equals(arr[j]))
                    {
                        arr.RemoveAt(j);
                        break;
                    }
                }
            }

            if (arr.Count == 0)
            {
                storage.RemoveArray(name);
            }
        }

        /// <summary>
        /// Read-only counterpart of ArrayRemoveIndexFrom; it returns null for a missing array or an
        /// out-of-range index.
        /// </summary>
        private Value ArrayGetIndexFrom(Value[] parameters)
        {
            IReadOnlyList<Value> arr = YarnArrayStorage.GetYarnArrayFromName(parameters.Front().AsString);
            int offset = (int)parameters[1].AsNumber;
            Value value = null;
            
            if (arr != null && offset >= 0 && offset < arr.Count)
            {
                value = arr[offset];
            }
            
            return value;
        }

        private void ArraySetIndex(Value[] parameters)
        {
            List<Value> arr = YarnArrayStorage.GetYarnArrayFromName(parameters.Front().AsString, out YarnArrayStorage _);
            int offset = (int)parameters[1].AsNumber;
            Value value = parameters[2];
            
            // Only existing slots can be set; an index at or past Count does not grow the list.
            if (arr != null && offset >= 0 && offset < arr.Count)
            {
                arr[offset] = value;
            }
        }

        /// <summary>
        /// Replaces the named array with all arguments after the name and returns the name's Value.
        /// At least one element is required, otherwise null.
        /// </summary>
        private Value YarnArray(Value[] parameters)
        {
            if (parameters.Length <= 1)
            {
                return null;
            }
            
            Value first = parameters.Front();
            string name = first.AsString;

            YarnArrayStorage storage = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);

            List<Value> arr = new List<Value>(parameters);
            arr.RemoveAt(0);

            storage.SetArray(name, arr);
            
            return first;
        }
        
        private Value YarnPriorityQueue(Value[] parameters)
        {
            if (parameters.Length <= 1)
            {
                return null;
            }
            
            Value first = parameters.Front();
            string name = first.AsString;

            YarnArrayStorage storage = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);

            // Every element gets priority 0.
            PriorityQueue<Value, float> queue = new PriorityQueue<Value, float>(parameters.Skip(1).Select((v) => (v, 0f)));

            storage.SetPriorityQueue(name, queue);
            
            return first;
        }

        /// <summary>
        /// Arguments are name, size and an optional default. The array is replaced with size
        /// elements, each a new Value built from the default, or from null when none is given.
        /// </summary>
        private Value YarnArraySize(Value[] parameters)
        {
            if (parameters.Length <= 1)
            {
                return null;
            }
            
            Value first = parameters.Front();
            string name = first.AsString;
            
            YarnArrayStorage storage = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);

            int size = (int)parameters[1].AsNumber;
            
            List<Value> arr = new List<Value>(size);

            Value defaultVal = null;
            if (parameters.Length >= 3)
            {
                defaultVal = parameters[2];
            }
            
            for (int i = 0; i < size; i++)
            {
                arr.Add(new Value(defaultVal));
            }
            
            storage.SetArray(name, arr);

            return first;
        }
        
        private Value YarnPriorityQueueSize(Value[] parameters)
        {
            if (parameters.Length <= 1)
            {
                return null;
            }
            
            Value first = parameters.Front();
            string name = first.AsString;
            
            YarnArrayStorage storage = VariableStorageManager.GetYarnArrayStorageFromName(name, out name);

            int size = (int)parameters[1].AsNumber;
            
            PriorityQueue<Value, float> queue = new PriorityQueue<Value, float>(size);

            Value defaultVal = null;
            if (parameters.Length >= 3)
            {
                defaultVal = parameters[2];
            }
            
            // Fills the queue with size copies of the default value, all at priority 0.
            queue.EnqueueRange(Enumerable.Repeat((defaultVal, 0f), size));

            storage.SetPriorityQueue(name, queue);

            return first;
        }
        

        private static Value Morning(params Value[] parameters)
        {
            return new Value(WorldManager.Instance.CurrentTime == WorldManager.WorldTime.Morning);
        }

        private static Value Afternoon(params Value[] parameters)
        {
            return new Value(WorldManager.Instance.CurrentTime == WorldManager.WorldTime.Afternoon);
        }

        private static Value Night(params Value[] parameters)
        {
            return new Value(WorldManager.Instance.CurrentTime == WorldManager.WorldTime.Night);
        }

        /// <summary>
        /// True when WorldManager reports time passing or CommandHandler says time will pass.
        /// </summary>
        private static Value PassingTime(params Value[] parameters)
        {
            return new Value(WorldManager.PassingTime || CommandHandler.Instance.TimeWillPass);
        }

        private static void DispatchEventToTarget(Value eventName, Value eventData = null)
        {
            // The event name may be a variable holding the name; it is resolved before dispatch to
            // the game session.
            eventName = eventName.GetValueIfVariable();
            EventSystem.DispatchEvent(Game.GameSession, eventName.AsString, new EventData<Value>(eventData));
        }

        private static Value PickFromRandomWithIndex(params Value[] parameters)
        {
            if (parameters.Length <= 1)
            {
                return null;
            }
            
            // Random.Range with ints excludes the upper bound, so the pick falls in 1..Length-1
            // and never selects the first argument.
            int random = UnityEngine.Random.Range(1, parameters.Length);

            // The first argument is overwritten in place with the zero-based position of the pick.
            // With four arguments, a pick of 3 stores 2.
            parameters[0].type = Value.Type.Number;
            parameters[0].numberValue = random-1;
            
            return parameters[random];
        }
        
        private static Value PickFromRandom(params Value[] parameters)
        {
            if (parameters.Length == 0)
            {
                return null;
            }
            // Any argument can be picked with equal chance, since the int upper bound is
            // exclusive.
            return parameters[Random.Range(0, parameters.Length)];
        }
        
        private static Value SelectIndexFrom(params Value[] parameters)
        {
            if (parameters.Length < 2)
            {
                return null;
            }
            // The first argument is the index and candidates start at position 1, hence the +1.
            // The clamp sends indexes past the end to the last candidate: index 5 with three
            // candidates gives parameters[3]; an index of -1 or lower gives the first candidate.
            return parameters[Mathf.Clamp((int)parameters[0].AsNumber + 1, 1, parameters.Length-1)];
        }

        private static Value RandomInt(Value[] parameters)
        {
            // Both bounds are truncated to ints, and the upper bound is exclusive: (1, 4) yields
            // 1, 2 or 3.
            return new Value(Random.Range((int) parameters[0].AsNumber, (int) parameters[1].AsNumber));
        }
        
        private static Value RandomFloat(Value[] parameters)
        {
            // The float overload of Random.Range includes both bounds.
            return new Value(Random.Range(parameters[0].AsNumber, parameters[1].AsNumber));
        }

        /// <summary>
        /// Caps the first argument at the second by writing into the argument's Value and returning
        /// that same object. (7, 5) returns 5, and (3, 5) returns 3 unchanged.
        /// </summary>
        private static Value ClampUnder(Value[] parameters)
        {
            float value = parameters[0].AsNumber;
            float max = parameters[1].AsNumber;
            
            if (value > max)
            {
                parameters[0].numberValue = max;
            }

            return parameters[0];
        }
        
        /// <summary>
        /// Mirror of ClampUnder: raises the first argument to at least the second, in place. (2, 5)
        /// returns 5.
        /// </summary>
        private static Value ClampOver(Value[] parameters)
        {
            float value = parameters[0].AsNumber;
            float min = parameters[1].AsNumber;
            
            if (value < min)
            {
                parameters[0].numberValue = min;
            }

            return parameters[0];
        }

        private static Value Min(Value[] parameters)
        {
            // Every argument is read as a number before taking the minimum; Max below does the
            // same for the maximum.
            float[] vals = new float[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                vals[i] = parameters[i].AsNumber;
            }
            
            return new Value(Mathf.Min(vals));
        }
        
        private static Value Max(Value[] parameters)
        {
            float[] vals = new float[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                vals[i] = parameters[i].AsNumber;
            }
            
            return new Value(Mathf.Max(vals));
        }
        
        /// <summary>
        /// Same concatenation as Var, with an explicit empty-string result when there are no
        /// arguments.
        /// </summary>
        private static Value Cat(Value[] parameters)
        {
            string[] vals = new string[parameters.Length];

            if (vals.Length == 0)
                return new Value("");

            for (int i = 0; i < parameters.Length; i++)
            {
                vals[i] = parameters[i].AsString;
            }

            return new Value(string.Concat(vals));
        }
        
        private static Value Cond(Value[] parameters)
        {
            // Returns the second argument when the first is true, otherwise the third. The chosen
            // Value is returned as is, not rebuilt.
            return parameters[0].AsBool ? parameters[1] : parameters[2];
        }

        private static Value PlayerPref(Value[] parameters)
        {
            // The stored preference for the key comes back as returned by PlayerPrefsManager.Get.
            return PlayerPrefsManager.Get(parameters[0].AsString);
        }
    }
}

/*
 * Preloads the Addressable pose prefabs that a Yarn dialogue may soon need, by walking the
 * compiled program statically from a given node and instruction.
 * DialogueAssetPreloaderVirtualMachine turns pending command texts and every reachable RunCommand
 * instruction into candidate strings. DialogueAssetPreloader matches those strings against each
 * character's pose database and loads the matching runtime keys as one batch, keeping a single
 * handle that is released before the next batch starts.
 */
using MileRel.Pelbelia.Yarn.CommandParser;
using MileRel.Pelbelia.ScriptableObjects;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Yarn;

namespace MileRel.Pelbelia.Yarn
{
    public sealed class DialogueAssetPreloader
    {
        private readonly Program program;

        //! allow unloading these later
        private AsyncOperationHandle<IList<GameObject>> preloadedPrefabs;

        public DialogueAssetPreloader( Program program )
        {
            this.program = program;
        }

        public void UnloadPreloadedPrefabs()
        {
            // A default handle is invalid, so calling this before any preload, or twice in a row,
            // does nothing.
            if( preloadedPrefabs.IsValid() )
            {
                // Result is read only on success; otherwise just the header line is logged.
                LogList( Debug.Log, "Unload preloaded prefabs.", preloadedPrefabs.Status == AsyncOperationStatus.Succeeded ? preloadedPrefabs.Result.Select( prefab => prefab.name ) : null );

                preloadedPrefabs.Release();
                // Resetting to default makes IsValid false, so a released handle is never released
                // twice.
                preloadedPrefabs = default;
            }
        }

        public void PreloadAsync( string nodeName, int programCounter = 0, IEnumerable<string> pendingCommands = null )
        {
            // Building the set runs the whole lazy graph walk here and drops duplicate strings.
            HashSet<string> commandStrings = DialogueAssetPreloaderVirtualMachine.EnumerateCommandStrings( program, nodeName, programCounter, pendingCommands ).ToHashSet();

            IEnumerable<CharacterSettings> chars = Settings.CharacterList;

            // Every string is tried against every character: two strings and three characters make
            // six lookups, and only pairs where the database returns an asset are kept.
            var poses = commandStrings
                .SelectMany( str => chars.Select( ch => ( str, ch.PoseDatabase.GetAsset( str )?.RuntimeKey ) ) )
                .Where( pose => pose.Item2 != null )
                .ToArray();

            // When nothing matches, the previous batch stays loaded.
            if( poses.Length > 0 )
            {
                UnloadPreloadedPrefabs();

                LogList( Debug.Log, "Preload poses:", poses.Select( pose => pose.Item1 ) );

                // Characters sharing one pose asset give equal keys, which the set collapses into
                // one load.
                HashSet<object> keys = poses.Select( tup => tup.Item2 ).ToHashSet();

                // Union loads assets found for any key; false keeps dependencies loaded if the
                // operation fails.
                preloadedPrefabs = Addressables.LoadAssetsAsync<GameObject>( keys, null, Addressables.MergeMode.Union, false );
                preloadedPrefabs.Completed += ( op ) =>
                {
                    var result = op.Result;
                    // The Where counts only results that are live Unity objects.
                    LogList( Debug.Log, $"Preloaded {result.Where( a => a ).Count()} prefabs:", result.Select( prefab => prefab.name ) );
                };
            }

            return;
        }

        internal static void LogList( System.Action<string> logger, string line, IEnumerable<string> list )
        {
            var sb = new StringBuilder( line );
            if( list is not null )
            {
                sb.AppendLine();
                foreach( var s in list )
                {
                    sb.AppendLine( s );
                }
            }
            logger( sb.ToString() );
        }
    }

    /// <summary>
    /// Follows every branch a run could take, without evaluating conditions or variables.
    /// </summary>
    internal static class DialogueAssetPreloaderVirtualMachine
    {
        /// <summary>
        /// Enumerate Command Strings, from the currently executing node, plus any pending commands.
        /// That way choices can preload the assets for the coming action.
        /// </summary>
        /// <param name="programCounter">Current execution point (if in the middle of a node, skip any checks which have already run)</param>
        /// <param name="pendingCommands">Current command queue (for choices) to combine to preview command results</param>
        /// <returns>All strings which could be interpreted as resource paths</returns>
        public static IEnumerable<string> EnumerateCommandStrings( Program program, string nodeName, int programCounter, IEnumerable<string> pendingCommands )
        {
            // Pending commands come first; their null end markers are dropped.
            if( pendingCommands is not null )
            {
                foreach( var str in pendingCommands.SelectMany( VisitCommand ) )
                {
                    if( str is null ) continue;
                    yield return str;
                }
            }

            // Breadth-first over (node, instruction index) pairs; the visited set keeps loops and
            // repeated node entries from being walked again.
            var queue = new Queue<(string name, int instructionCounter)>( new[] { (nodeName, programCounter) } );
            var visited = new HashSet<(string name, int instructionCounter)>();
            
            void Enqueue( string name, int instructionCounter ) => queue.Enqueue( (name, instructionCounter) );

            while( queue.Count > 0 )
            {
                var (name, instructionCounter) = queue.Dequeue();

                if( visited.Contains( ( name, instructionCounter ) ) )
                    continue;
                // Unknown node names and counters past a node's last instruction end that path.
                if( !program.nodes.TryGetValue( name, out var node ) ) continue;
                if( instructionCounter >= node.instructions.Count ) continue;

                void Advance()
                {
                    Enqueue( name, 1 + instructionCounter );
                }

                visited.Add( ( name, instructionCounter ) );

                var instruction = node.instructions[instructionCounter];
                switch( instruction.operation )
                {
                    // An unconditional jump follows only the label's target.
                    case ByteCode.JumpTo:
                        Enqueue( name, node.labels[(string) instruction.operandA] );
                        break;
                    case ByteCode.RunCommand:
                        foreach( var possibleResource in VisitRunCommandInstruction( instruction ) )
                        {
                            // VisitCommand ends with a null marker, so the next instruction is
                            // queued after the command's strings; a "room" command yields no
                            // marker, so the path stops there.
                            if( possibleResource is null ) Advance();
                            else yield return possibleResource;
                        }
                        break;
                    // Both outcomes are possible, so the fall-through and the label target are
                    // both queued.
                    case ByteCode.JumpIfFalse:
                        Advance();
                        Enqueue( name, node.labels[(string) instruction.operandA] );
                        break;
                    // Only the start of the target node is queued; later instructions here are not
                    // followed from this point.
                    case ByteCode.RunNode:
                        var nodeIdentifier = (string) instruction.operandA;
                        if( string.IsNullOrEmpty( nodeIdentifier ) )
                            break;
                        Enqueue( nodeIdentifier, 0 );
                        break;
                    // Only the option's destination label, held in operand B, is followed.
                    case ByteCode.AddOption:
                        Enqueue( name, node.labels[(string) instruction.operandB] );
                        break;
                    case ByteCode.Label:
                    case ByteCode.Jump:
                    case ByteCode.RunLine:
                    case ByteCode.ShowOptions:
                    case ByteCode.PushString:
                    case ByteCode.PushNumber:
                    case ByteCode.PushBool:
                    case ByteCode.PushNull:
                    case ByteCode.Pop:
                    case ByteCode.CallFunc:
                    case ByteCode.PushVariable:
                    case ByteCode.StoreVariable:
                        Advance();
                        break;
                    // Any other operation ends the path.
                    default:
                        break;
                }
            }
            // Runs only once the iterator is fully consumed.
            DialogueAssetPreloader.LogList( Debug.Log, "Preloading node:", visited.Select( pc =>
            {
                var (name, instructionCounter) = pc;
                var instruction = program.nodes[name].instructions[instructionCounter];
                return $"{name} {instruction.operation} \"{instruction.operandA}\" \"{instruction.operandB}\"";
            } ) );
        }

        private static IEnumerable<string> VisitCommand( string commandText )
        {
            var (commandName, args) = CommandParser.CommandParser.Parse( commandText );

            if( commandName == "room" ) yield break;

            foreach( var (nameValue, value) in args )
            {
                // Non-empty names and non-null values are both yielded, since either may match a
                // pose.
                if( nameValue is string { Length: > 0 } str ) yield return str;
                if( value is not null ) yield return value;
            }
            yield return null;
        }

        private static IEnumerable<string> VisitRunCommandInstruction( Instruction instruction ) => VisitCommand( (string) instruction.operandA );
    }
}

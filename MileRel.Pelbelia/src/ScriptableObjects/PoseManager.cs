/*
 * Places character prefabs on named scene nodes, keeps track of which character and pose each node
 * holds, and animates their fades, color shifts and moves. Nodes register through AddCharacterNode
 * into a static dictionary keyed by GameObject name, and the static entry points look up a
 * NodeInfo there, or through the character's ActiveNode, and hand the work to it. NodeInfo starts
 * an asynchronous prefab load per request, and InitializePrefabInstance later attaches the result
 * only if that request is still current for its node. Alpha, color and flip overrides live in each
 * character's Yarn local variables, so a fresh instance or a restored save picks them up again.
 * Unity serialization callbacks copy the registered nodes into AllNodes and replay them on load,
 * while game session events trigger resets and save restores.
 */
using MileRel.GameSession;

namespace MileRel.Pelbelia.ScriptableObjects
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine.AddressableAssets;
    using MileRel.Pelbelia.ErrorStreamScripts;
    using MileRel.Extensions.GameObject;
    using MileRel.Pelbelia.Utility;

    using ActionSystem;
    using MileRel.Pelbelia.Animations;

    using System;

    [Serializable]
    [UnityEngine.CreateAssetMenu(fileName = "PoseManager", menuName = "Settings/PoseManager", order = 3)]
    public partial class PoseManager : MileRel.SingletonScriptableObject.SingletonScriptableObject<PoseManager>, UnityEngine.ISerializationCallbackReceiver
    {
        /// <summary>
        /// Unity serializes enum fields as their integer values, so reordering these members would
        /// change what saved fade directions mean.
        /// </summary>
        [Serializable]
        public enum FadeDirection
        {
            Center,
            Left,
            Right,
            None,
            Up,
            Down,
        }

        /// <summary>
        /// Computes where a fading portrait ends up; Center and None leave the offset at zero.
        /// </summary>
        public struct FadeData
        {
            /// <summary>
            /// World units a portrait travels during a directional fade, in either direction.
            /// </summary>
            private const float OffsetSize = 5f;

            /// <summary>
            /// Has side effects: on fade-in it moves the object immediately, and on fade-out it
            /// stops the object's particle systems, so it must be built at the moment the fade
            /// begins.
            /// </summary>
            public FadeData(UnityEngine.GameObject obj, FadeDirection fadeDir, bool fadingIn)
            {
                this.FadeDir = fadeDir;
                UnityEngine.Vector3 offsetVec = new UnityEngine.Vector3();
                switch (fadeDir)
                {
                    case FadeDirection.Left:
                        {
                            offsetVec = UnityEngine.Vector3.left * OffsetSize;
                        }
                        break;
                    case FadeDirection.Right:
                        {
                            offsetVec = UnityEngine.Vector3.right * OffsetSize;
                        }
                        break;
                    case FadeDirection.Up:
                        {
                            offsetVec = UnityEngine.Vector3.up * OffsetSize;
                        }
                        break;
                    case FadeDirection.Down:
                        {
                            offsetVec = UnityEngine.Vector3.down * OffsetSize;
                        }
                        break;
                    default:
                        break;
                }

                if (fadingIn)
                {
                    this.TargetVec = obj.transform.position;
                    // On fade-in the object starts offset by 5 units and TargetVec holds where it
                    // belongs, so the fade slides it back into place.
                    obj.transform.position += offsetVec;
                }
                else
                {
                    // On fade-out the target is the current position plus the direction offset,
                    // nudged 0.001 along z; for Left at x = 2 the target is x = -3.
                    this.TargetVec = obj.transform.position + offsetVec + NodeZPositionOffset;
                    // stop particle systems
                    foreach (var part in obj.GetComponentsInChildren<UnityEngine.ParticleSystem>())
                    {
                        // The first argument includes child systems; StopEmitting halts new
                        // emission but lets existing particles live out their lifetime instead of
                        // vanishing.
                        part.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmitting);
                    }
                }
            }

            /// <summary>
            /// MakeFadeRoutine reads FadeDir to decide whether TargetVec is tweened at all.
            /// </summary>
            public FadeDirection FadeDir;
            public UnityEngine.Vector3 TargetVec;
        }

        [System.Serializable]
        public partial class NodeInfo : UnityEngine.ISerializationCallbackReceiver
        {
            /// <summary>
            /// Node-level defaults; each AsyncCharacter copies both directions when its load
            /// starts, and InitializePrefabInstance swaps the copies in only for the duration of
            /// that load's setup.
            /// </summary>
            public FadeDirection FadeInDirection;
            public FadeDirection FadeOutDirection;

            /// <summary>
            /// These serialized fields are what a save keeps per node; Deserialize reads them back
            /// to rebuild the live node.
            /// </summary>
            [UnityEngine.SerializeField]
            private string _YarnInitials;
            [UnityEngine.SerializeField]
            private string _CurrentPose;
            [UnityEngine.SerializeField]
            private string _NodeName;
            [UnityEngine.HideInInspector]
            [UnityEngine.SerializeField]
            private string _DialogueData;

            /// <summary>
            /// The token of the most recent load request on this node; it is null until the first
            /// load.
            /// </summary>
            public AsyncCharacter LoadingCharacterInfo;

            /// <summary>
            /// The live prefab instance placed on the node; SwapWithNode exchanges it between nodes
            /// directly.
            /// </summary>
            public UnityEngine.GameObject CharacterInstance;

            /// <summary>
            /// Shared by every NodeInfo; it is raised when a load starts and lowered when
            /// InitializePrefabInstance runs.
            /// </summary>
            private static int PosesLoading = 0;

            /// <summary>
            /// Both events start with an empty delegate so Invoke never needs a null check.
            /// </summary>
            public event System.Action<NodeInfo> OnAfterCharacterLoaded = delegate { };
            public event System.Action<NodeInfo> OnAfterCharacterLoadedReset = delegate { };

            public string NodeName => this._NodeName;

            /// <summary>
            /// Uses UnityEngine.Object's bool conversion, so a destroyed instance counts as
            /// unoccupied even while the reference is still set.
            /// </summary>
            public bool IsOccupied => (bool)CharacterInstance;

            public UnityEngine.Transform NodePos => this.Node.transform;

            public CharacterNode Node { get; private set; }

            public string DialogueData => this._DialogueData;

            public string YarnInitials => this._YarnInitials;

            /// <summary>
            /// False when no load has ever been started on this node.
            /// </summary>
            public bool IsCharacterLoading => this.LoadingCharacterInfo != null && this.LoadingCharacterInfo.IsCharacterLoading;

            public AssetReference CharacterAssetRef => this.LoadingCharacterInfo?.LoadingReference;

            /// <summary>
            /// Resolved from YarnInitials on every access, so it changes as soon as the initials
            /// are swapped or replaced.
            /// </summary>
            public CharacterSettings Character => Settings.GetCharacterSettings(this.YarnInitials);

            /// <summary>
            /// Setting the pose mirrors it into the character's Yarn local variable, and clearing
            /// it with null or empty removes the variable.
            /// </summary>
            public string CurrentPose
            {
                get => this._CurrentPose;
                // Character is looked up at write time, so the variable lands on whichever
                // character the node names when the setter runs; if no settings resolve, nothing
                // is stored.
                private set
                {
                    this._CurrentPose = value;
                    const string name = "CurrentPose";
                    if (string.IsNullOrEmpty(value))
                    {
                        this.Character?.LocalVariables.RemoveValue(name);
                    }
                    else
                    {
                        this.Character?.LocalVariables.SetValue(name, new global::Yarn.Value(value));
                    }
                }
            }

            /// <summary>
            /// The NodeName captured here is the same GameObject name AddCharacterNode uses as the
            /// dictionary key.
            /// </summary>
            public NodeInfo(CharacterNode node, FadeDirection fadeInDir = FadeDirection.Center, FadeDirection fadeOutDir = FadeDirection.Center)
            {
                this.Node = node;
                // NodePos reads Node.transform, so Node must be assigned on the line above first.
                this._NodeName = this.NodePos.gameObject.name;
                this.FadeInDirection = fadeInDir;
                this.FadeOutDirection = fadeOutDir;
            }

            public void SetCharacter(string yarnInitials, bool instant = false, string poseToLookFor = null, string dialogueData = null, bool clearVariables = true)
            {
                // Stored before the empty-initials check, so a call with no initials still
                // replaces the dialogue data but leaves the character alone.
                this._DialogueData = dialogueData;

                if (string.IsNullOrEmpty(yarnInitials)) return;

                // An occupied node is cleared first, passing on the caller's instant and
                // clearVariables flags.
                if (this.IsOccupied)
                {
                    this.ClearNode(instant, clearVariables);
                }

                // The load completes later, so the instance does not exist when this returns;
                // callers that need it subscribe to OnAfterCharacterLoadedReset, as
                // SetCharacterAtNode does.
                this.CreateCharacterInstance(yarnInitials, instant, poseToLookFor);
            }
            public void CreateCharacterInstance(string yarnInitials, bool instant = false, string poseToLookFor = null)
            {
                // PosesLoading counts loads across all nodes; above 99 outstanding loads every new
                // request is refused and logged instead of being started.
                if (PosesLoading > 99)
                {
                    UnityEngine.Debug.LogError($"STACK OVERFLOW IN POSES FOR {yarnInitials} POSE {poseToLookFor} ON NODE {this.NodeName}");
                    return;
                }
                if (!string.IsNullOrEmpty(yarnInitials))
                {
                    // Set before the pose fallback because Character resolves from these initials.
                    this._YarnInitials = yarnInitials;
                    if (string.IsNullOrEmpty(poseToLookFor))
                    {
                        // Falls back to the character's DefaultPose, and to the literal "Default"
                        // when that is empty; for example, a character with no DefaultPose loads
                        // the "Default" pose.
                        poseToLookFor = string.IsNullOrEmpty(this.Character.DefaultPose) ? "Default" : this.Character.DefaultPose;
                    }

                    // A fresh AsyncCharacter is made per request and stored on the node;
                    // InitializePrefabInstance compares against it to drop results of superseded
                    // loads.
                    var info = new AsyncCharacter(this);
                    // Replacing the node's token here makes any earlier load on this node stale.
                    this.LoadingCharacterInfo = info;
                    // The lambda captures instant, the pose and this request's info, so the
                    // callback knows exactly which request it answers.
                    var poseAssetRef = this.Character.InstantiatePrefabForPose(poseToLookFor, (obj, oRef) =>
                    {
                        InitializePrefabInstance(obj, oRef, instant, poseToLookFor, info);
                    });
                    // Counted once the load has started; a pose that is not found throws above.
                    PosesLoading++;
                    // Set to the returned reference at once; InitializePrefabInstance overwrites
                    // it with the reference that was actually loaded.
                    info.LoadingReference = poseAssetRef;
                    if (poseAssetRef == null)
                    {
                        UnityEngine.Debug.Log($"Failed to find character for pose: {poseToLookFor}");
                        return;
                    }
                }
            }

            /// <summary>
            /// Static, and everything goes through info.Node rather than a fixed node, so a load
            /// that SwapWithNode moved to another node lands there.
            /// </summary>
            private static void InitializePrefabInstance(UnityEngine.GameObject obj, AssetReference originalRef, bool instant, string poseToLookFor, AsyncCharacter info)
            {
                info.LoadingReference = originalRef;
                // Every finished load is uncounted, shown or not.
                PosesLoading--;

                // A load that finishes after the node was cleared, swapped or reloaded no longer
                // matches the node's current AsyncCharacter, so its instance is destroyed instead
                // of being shown.
                if (info.Node?.LoadingCharacterInfo != info)
                {
                    obj.Destroy();
                    return;
                }
                // Cleared before the null check, so a failed load also ends the node's loading
                // state.
                info.IsCharacterLoading = false;

                // The Unity bool check rejects both a null result and a destroyed object.
                if (!obj)
                {
                    UnityEngine.Debug.LogError($"Failed to load character with pose: {poseToLookFor}");
                    return;
                }

                // The fade directions captured when the load started are applied for the fade-in,
                // then the node's own directions are put back at the end of this method.
                var oldFadeIn = info.Node.FadeInDirection;
                var oldFadeOut = info.Node.FadeOutDirection;
                info.Node.FadeInDirection = info.FadeInDirection;
                info.Node.FadeOutDirection = info.FadeOutDirection;

                // The instance must be assigned before UpdatePoseSettings, because that method
                // does nothing while the node is unoccupied.
                info.Node.CharacterInstance = obj;
                // Passing true includes inactive children, so hidden parts of the prefab also
                // learn their node name.
                foreach (var nodeChild in info.Node.CharacterInstance.GetComponentsInChildren<ICharacterNodeChild>(true))
                {
                    nodeChild.NodeName = info.Node.NodeName;
                }

                // The instance is activated before positioning and fading so its components run
                // from the first frame it is shown.
                info.Node.CharacterInstance.SetActive(true);
                info.Node.UpdatePoseSettings();

                // The prefab is expected to carry an ICharacter; the saved overrides are reapplied
                // onto it in the order flip, color, alpha.
                var iCharacter = info.Node.CharacterInstance.GetComponent<ICharacter>();
                if (info.Node.Character.LocalVariables.TryGetValue("FlipxOverride", out var val))
                {
                    iCharacter.FlipX = val.AsBool;
                }
                // The color is applied only when the stored string parses as an HTML color;
                // otherwise the prefab's own color stays.
                if (info.Node.Character.LocalVariables.TryGetValue("ColorOverride", out val) && UnityEngine.ColorUtility.TryParseHtmlString(val.AsString, out UnityEngine.Color colorOut))
                {
                    iCharacter.Color = colorOut;
                }
                // Fade-in targets the saved AlphaOverride, so a character saved at alpha 0.4 fades
                // from 0 up to 0.4 rather than to 1.
                float localAlpha = 1.0f;
                if (info.Node.Character.LocalVariables.TryGetValue("AlphaOverride", out val))
                {
                    localAlpha = val.AsNumber;
                    iCharacter.Alpha = localAlpha;
                }

                // With instant set there is no fade, and the instance shows at localAlpha straight
                // away.
                if (!instant)
                {
                    ActionSequence seq = new ActionSequence();
                    // Alpha is forced to 0 and 2D colliders are turned off while the character
                    // fades in.
                    iCharacter.Alpha = 0f;
                    info.Node.CharacterInstance.SetComponentsEnabledRecursive<UnityEngine.Collider2D>(false);
                    // FadeData with fadingIn true shifts the instance immediately, after
                    // UpdatePoseSettings has snapped it to the node; for a Left fade-in on a node
                    // at x = 0 it starts at x = -5 and tweens back to 0 while its alpha rises.
                    MakeFadeRoutine(target: info.Node.CharacterInstance,
                                    alphaTarget: localAlpha,
                                    fadeData: new FadeData(info.Node.CharacterInstance, info.Node.FadeInDirection, true),
                                    fadeCurve: default,
                                    seq: seq);
                }

                if (!string.IsNullOrEmpty(poseToLookFor))
                {
                    // Runs with skipIfSame false so the pose is reapplied even when it already
                    // matches the requested name.
                    info.Node.SetPose(poseToLookFor, instant: true, skipIfSame: false);
                }

                // OnAfterCharacterLoaded persists across loads, while OnAfterCharacterLoadedReset
                // handlers run once and are then dropped.
                info.Node.OnAfterCharacterLoaded.Invoke(info.Node);
                info.Node.OnAfterCharacterLoadedReset.Invoke(info.Node);
                info.Node.OnAfterCharacterLoadedReset = delegate { };
                info.Node.FadeInDirection = oldFadeIn;
                info.Node.FadeOutDirection = oldFadeOut;
            }

            /// <summary>
            /// Snaps the instance to the node without a tween; it does nothing while the node is
            /// empty.
            /// </summary>
            public void OnValidate()
            {
                this.UpdatePoseSettings();
            }

            /// <summary>
            /// Exchanges characters, instances, poses and pending loads between two nodes, then
            /// moves both instances to their new node transforms, tweening by default.
            /// </summary>
            public void SwapWithNode(NodeInfo otherNode, bool lerp = true)
            {
                // Runs when this node holds or is loading a character; the other node may be
                // empty, which simply moves this character across.
                if (this.IsOccupied || this.IsCharacterLoading)
                {
                    // The raw fields are swapped, not CurrentPose's setter, so no Yarn variables
                    // change at this step.
                    var tempInitials = otherNode._YarnInitials;
                    otherNode._YarnInitials = this._YarnInitials;
                    this._YarnInitials = tempInitials;

                    var temp = otherNode.CharacterInstance;
                    otherNode.CharacterInstance = this.CharacterInstance;
                    this.CharacterInstance = temp;

                    // After the swap either side may be empty, so each side is renamed only if it
                    // now holds an instance.
                    if (otherNode.IsOccupied)
                    {
                        foreach (var nodeChild in otherNode.CharacterInstance.GetComponentsInChildren<ICharacterNodeChild>(true))
                        {
                            nodeChild.NodeName = otherNode.NodeName;
                        }
                    }
                    if (this.IsOccupied)
                    {
                        foreach (var nodeChild in this.CharacterInstance.GetComponentsInChildren<ICharacterNodeChild>(true))
                        {
                            nodeChild.NodeName = this.NodeName;
                        }
                    }

                    // Swapping CurrentPose goes through the setter, so each character's
                    // "CurrentPose" local variable is rewritten after the initials swap.
                    var tempPose = otherNode.CurrentPose;
                    otherNode.CurrentPose = this.CurrentPose;
                    this.CurrentPose = tempPose;

                    // A pending load follows its character: swapping the AsyncCharacter and
                    // repointing its Node makes the finished load land on the new node.
                    var loadingTemp = otherNode.LoadingCharacterInfo;
                    otherNode.LoadingCharacterInfo = this.LoadingCharacterInfo;
                    this.LoadingCharacterInfo = loadingTemp;
                    // Without repointing, InitializePrefabInstance would test the old node's
                    // token, find a mismatch and destroy the finished instance.
                    if (otherNode.LoadingCharacterInfo != null)
                    {
                        otherNode.LoadingCharacterInfo.Node = otherNode;
                    }
                    if (this.LoadingCharacterInfo != null)
                    {
                        this.LoadingCharacterInfo.Node = this;
                    }

                    // Each call returns at once for a node that ends up empty.
                    this.UpdatePoseSettings(lerp);
                    otherNode.UpdatePoseSettings(lerp);
                }
            }

            /// <summary>
            /// Moves the occupied node's instance onto the node's position, rotation and scale,
            /// either at once or as a tween, and runs onFinished when it is done.
            /// </summary>
            public void UpdatePoseSettings(bool lerp = false, float speedMultiplier = 1, System.Action onFinished = null)
            {
                if (this.IsOccupied)
                {
                    // Runs before the target transform is read, with the node and instance passed
                    // in.
                    this.Node.ApplyPreNodeSettings(this, this.CharacterInstance);

                    UnityEngine.Vector3 targetPos = this.NodePos.transform.position;
                    UnityEngine.Quaternion targetRot = this.NodePos.transform.rotation;

                    UnityEngine.Vector3 targetScale = UnityEngine.Vector3.one;
                    // When the instance is parented to the node it keeps a unit scale; otherwise
                    // it copies the node's world scale.
                    if (this.CharacterInstance.transform.parent == this.Node.transform)
                    {
                        targetScale = UnityEngine.Vector3.one;
                    }
                    else
                    {
                        // Vector3.one scaled component by component by the node's world scale; a
                        // node with lossyScale (2, 2, 1) gives a local scale of (2, 2, 1).
                        targetScale.Scale(this.NodePos.lossyScale);
                    }

                    if (!lerp)
                    {
                        this.CharacterInstance.transform.position = targetPos;
                        this.CharacterInstance.transform.rotation = targetRot;
                        this.CharacterInstance.transform.localScale = targetScale;
                        // On the snap path onFinished runs synchronously, before this method
                        // returns.
                        onFinished?.Invoke();
                    }
                    else
                    {
                        var diff = this.CharacterInstance.transform.position - targetPos;
                        diff.z = 0;
                        var distance = diff.magnitude;
                        // Move duration is _MoveSpeed divided by speedMultiplier, so a multiplier
                        // of 2 halves it; OnValidate keeps _MoveSpeed above zero.
                        float moveSpeed = PoseManager.Instance._MoveSpeed / speedMultiplier;
                        var character = CharacterInstance;
                        var seq = ActionExtensions.GetActions(character).Sequence();
                        // Rotation, position and scale are added to one group and share the same
                        // duration and curve.
                        var ags = seq.Group();
                        // Rotation is tweened through an adapter whose Value is driven to 1, not
                        // by tweening the quaternion property directly.
                        var qa = new QuaternionLerpAdapter(character.transform.GetProperty(go => go.rotation), targetRot);
                        ags.Property(qa.GetProperty(go => go.Value), 1, moveSpeed, curve: PoseManager.Instance._MoveCurve);
                        ags.Property(character.transform.GetProperty(go => go.position), targetPos, moveSpeed, curve: PoseManager.Instance._MoveCurve);
                        ags.Property(character.transform.GetProperty(go => go.localScale), targetScale, moveSpeed, curve: PoseManager.Instance._MoveCurve);
                        if (onFinished != null)
                        {
                            // Queued after the group, so onFinished runs only once the move has
                            // finished or been completed early.
                            seq.Call(onFinished);
                        }
                        // The line-started listener is registered a frame late so the line that
                        // triggered the move does not complete it at once; the next line snaps it
                        // to its end.
                        this.CharacterInstance.CallFunctionNextFrame(() =>
                        {
                            EventRoutine.Create(GameSession.Game.GameSession, "LineStarted", OnYarnLineStarted);

                            // The character was captured when the move began, so a later swap does
                            // not change which sequence is completed, and a destroyed character is
                            // skipped.
                            void OnYarnLineStarted()
                            {
                                if (character)
                                {
                                    seq.InstantComplete();
                                }
                            }
                        });
                    }
                }
            }

            /// <summary>
            /// Reapplies the stored alpha, color and flip overrides with zero duration; Deserialize
            /// calls it after restoring a node.
            /// </summary>
            public void LoadColors()
            {
                // Returns when no character settings resolve for this node's initials.
                if (!Character)
                {
                    return;
                }

                if (this.Character.LocalVariables.TryGetValue("AlphaOverride", out var val))
                {
                    // Duration 0 applies the alpha at once; SetAlpha writes the same value back
                    // into AlphaOverride.
                    this.SetAlpha(val.numberValue, 0);
                }

                if (this.Character.LocalVariables.TryGetValue("ColorOverride", out val))
                {
                    if (UnityEngine.ColorUtility.TryParseHtmlString(val.stringValue, out var outColor))
                        this.SetColor(outColor, 0);
                }

                if (this.Character.LocalVariables.TryGetValue("FlipxOverride", out val))
                {
                    // When the active node is still loading, the flip is deferred until its load
                    // finishes.
                    System.Action<NodeInfo> act = (info) =>
                    {
                        this.Character.ActiveNode.CharacterInstance.GetComponent<ICharacter>().FlipX = val.boolValue;
                    };
                    if (this.Character.ActiveNode.CharacterInstance)
                    {
                        act(this.Character.ActiveNode);
                    }
                    else
                    {
                        // When the active node neither holds an instance nor is loading, the flip
                        // is not applied, and only the stored variable remains.
                        if (this.Character.ActiveNode.IsCharacterLoading)
                        {
                            this.Character.ActiveNode.OnAfterCharacterLoadedReset += act;
                        }
                    }
                }
            }

            /// <summary>
            /// Removes the three override variables; CurrentPose is not among them.
            /// </summary>
            private void ClearVariables()
            {
                this.Character?.LocalVariables?.RemoveValue("AlphaOverride");
                this.Character?.LocalVariables?.RemoveValue("ColorOverride");
                this.Character?.LocalVariables?.RemoveValue("FlipxOverride");
            }

            public void SetAlpha(float alpha, float duration = DefaultFadeDuration)
            {
                // While loading, the change is replayed on the next Update after the load
                // completes, so the value lands on the new instance.
                if (this.IsCharacterLoading)
                {
                    // The handler is attached to the reset event, which is emptied after one
                    // invocation, so the replay is queued only once per load.
                    this.OnAfterCharacterLoadedReset += (info) => EventRoutine.Create(MileRel.GameSession.Game.GameSession, "Update/Update", () => this.SetAlpha(alpha, duration));
                    return;
                }
                // The value is stored in AlphaOverride so a reload or save restores it.
                this.Character.LocalVariables.SetValue("AlphaOverride", new global::Yarn.Value(alpha), true);
                if (this.IsOccupied)
                {
                    var animator = this.CharacterInstance.GetComponent<UnityEngine.Animator>();
                    if (animator)
                    {
                        this.CharacterInstance.DispatchEventNextFrame("ChangeAlpha", new EventData<UnityEngine.Animator, float>(animator, alpha));
                        // FadeData with Center gives no slide, but fadingIn false still runs its
                        // fade-out branch, which stops the instance's particle systems from
                        // emitting.
                        MakeFadeRoutine(this.CharacterInstance, alpha, new FadeData(this.CharacterInstance, FadeDirection.Center, false), fadeCurve: PoseManager.Instance._FadeCurve, fadeDuration: duration);
                    }

                    ICharacter character = this.CharacterInstance.GetComponent<ICharacter>();
                    if (character != null)
                    {
                        character.Alpha = alpha;
                    }
                }
            }

            public void SetColor(UnityEngine.Color color, float duration = DefaultFadeDuration)
            {
                if (this.IsCharacterLoading)
                {
                    this.OnAfterCharacterLoadedReset += (info) => EventRoutine.Create(MileRel.GameSession.Game.GameSession, "Update/Update", () => this.SetColor(color, duration));
                    return;
                }
                // Stored as "#RRGGBBAA" so TryParseHtmlString can read it back on load.
                this.Character.LocalVariables.SetValue("ColorOverride", new global::Yarn.Value("#" + UnityEngine.ColorUtility.ToHtmlStringRGBA(color)), true);
                if (this.IsOccupied)
                {
                    var animator = this.CharacterInstance.GetComponent<UnityEngine.Animator>();
                    if (animator)
                    {
                        this.CharacterInstance.DispatchEventNextFrame("ChangeColor", new EventData<UnityEngine.Animator, UnityEngine.Color>(animator, color));
                        // The color fade is built only when an Animator is present, just as the
                        // alpha fade is.
                        MakeColorRoutine(this.CharacterInstance, color, fadeCurve: PoseManager.Instance._FadeCurve, fadeDuration: duration);
                    }

                    ICharacter character = this.CharacterInstance.GetComponent<ICharacter>();
                    if (character != null)
                    {
                        character.Color = color;
                    }
                }
            }

            /// <summary>
            /// Builds the alpha fade group, adds a position tween for directional fades, appends
            /// the group to the sequence and hands the sequence to MakeInstantCompleteRoutine to
            /// drive.
            /// </summary>
            private static void MakeFadeRoutine(UnityEngine.GameObject target, float alphaTarget, FadeData fadeData, ActionSequence seq = null, Curve fadeCurve = default, float fadeDuration = DefaultFadeDuration)
            {
                seq ??= new ActionSequence();
                var actionGroup = target.GetFade(alphaTarget, fadeDuration, fadeCurve);
                // Center and None skip the position tween, so TargetVec is unused for them.
                if (fadeData.FadeDir != FadeDirection.Center && fadeData.FadeDir != FadeDirection.None)
                {
                    actionGroup.Property(target.transform.GetProperty(o => o.position), fadeData.TargetVec, fadeDuration, fadeCurve);
                }
                seq.AddAction(actionGroup);

                MakeInstantCompleteRoutine(target, seq);
            }

            /// <summary>
            /// Requires an ICharacter on the target, since GetComponent's result is used directly.
            /// </summary>
            private static void MakeColorRoutine(UnityEngine.GameObject target, UnityEngine.Color colorTarget, ActionSequence seq = null, Curve fadeCurve = default, float fadeDuration = DefaultFadeDuration)
            {
                seq ??= new ActionSequence();
                var actionGroup = target.GetComponent<ICharacter>().GetColorShift(colorTarget, fadeDuration, fadeCurve);
                seq.AddAction(actionGroup);

                MakeInstantCompleteRoutine(target, seq);
            }

            /// <summary>
            /// Drives the sequence each LateUpdate scaled by _FadeSpeed; once a new Yarn line
            /// starts it jumps to the end, and it stops when the target is destroyed or the
            /// sequence completes.
            /// </summary>
            internal static void MakeInstantCompleteRoutine(UnityEngine.GameObject poseTarget, ActionSequence seq)
            {
                // The routine's bool StoredData is the flag that OnYarnLineStarted sets to make
                // the next LateUpdate jump to the end.
                var fadeRoutine = EventRoutine<bool>.Create(GameSession.Game.GameSession, "Update/LateUpdate", OnUpdate, false, true, false);

                // The LineStarted listener waits a frame, so a line that starts in the same frame
                // as the fade does not end it at once.
                poseTarget.CallFunctionNextFrame(() => EventRoutine.Create(GameSession.Game.GameSession, "LineStarted", OnYarnLineStarted));

                void OnUpdate(EventRoutine routine)
                {
                    if (!poseTarget)
                    {
                        routine.KillRoutine();
                        return;
                    }
                    if ((routine as EventRoutine<bool>).StoredData)
                    {
                        seq.InstantComplete();
                    }
                    else
                    {
                        // Time is scaled by _FadeSpeed; with _FadeSpeed 2, a 0.5 second fade
                        // finishes in about 0.25 seconds of real time.
                        seq.Update(UnityEngine.Time.smoothDeltaTime * PoseManager.Instance._FadeSpeed);
                    }
                    // The check runs after either branch, so an instant complete also kills the
                    // routine in the same frame.
                    if (seq.IsCompleted())
                    {
                        routine.KillRoutine();
                    }
                }

                void OnYarnLineStarted()
                {
                    fadeRoutine.StoredData = true;
                }
            }

            /// <summary>
            /// An empty node keeps whatever _DialogueData it already had.
            /// </summary>
            public void OnBeforeSerialize()
            {
                if (this.IsOccupied)
                {
                    // Captures the node's current dialogue JSON so a save restores it with the
                    // character.
                    _DialogueData = this.Node.CurrentNodeInfo.CurrentDialogueJson;
                }
            }

            /// <summary>
            /// Restoring happens in Deserialize, which PoseManager's OnAfterDeserialize calls, not
            /// here.
            /// </summary>
            public void OnAfterDeserialize()
            {

            }

            /// <summary>
            /// Reapplies a saved node onto the live node of the same name; names with no live node
            /// are skipped.
            /// </summary>
            public void Deserialize()
            {
                // Looks up the live node registered under the saved name in the static dictionary.
                if (CharacterNodes.TryGetValue(this.NodeName, out var node))
                {
                    // Fade directions are restored even when the saved node held no character.
                    node.FadeInDirection = this.FadeInDirection;
                    node.FadeOutDirection = this.FadeOutDirection;
                    if (string.IsNullOrEmpty(YarnInitials))
                    {
                        return;
                    }
                    // Restores instantly with the saved pose and clearVariables false, so saved
                    // overrides survive until LoadColors applies them.
                    node.SetCharacter(this.YarnInitials, true, this.CurrentPose, this.DialogueData, false);
                    node.LoadColors();
                }
            }

            /// <summary>
            /// A per-request token: one instance is created for each load, and it is compared by
            /// reference to tell current loads from superseded ones.
            /// </summary>
            public class AsyncCharacter
            {
                public AssetReference LoadingReference = null;
                public NodeInfo Node;
                public FadeDirection FadeInDirection;
                public FadeDirection FadeOutDirection;

                /// <summary>
                /// Starts true and is cleared only in InitializePrefabInstance.
                /// </summary>
                public bool IsCharacterLoading = true;

                public AsyncCharacter(NodeInfo node, AssetReference assetRef = null)
                {
                    this.LoadingReference = assetRef;
                    this.Node = node;
                    // Copies the node's directions at creation, so later changes to the node's
                    // directions affect only the next load.
                    this.FadeInDirection = node.FadeInDirection;
                    this.FadeOutDirection = node.FadeOutDirection;
                }
            }
        }

        /// <summary>
        /// Setting this through CharacterNodeOffset reapplies pose settings on every occupied node.
        /// </summary>
        [UnityEngine.SerializeField]
        protected UnityEngine.Vector3 _CharacterNodeOffset;
        [UnityEngine.SerializeField]
        protected float _CharacterScalar = 1.66f;
        /// <summary>
        /// Multiplies the time step of every fade routine; it is also published to Yarn as
        /// $PTemp.FadeSpeed once initial assets load.
        /// </summary>
        [UnityEngine.SerializeField]
        protected float _FadeSpeed = 1f;
        /// <summary>
        /// Used as the duration passed to the move tweens, divided by the speed multiplier.
        /// </summary>
        [UnityEngine.SerializeField]
        protected float _MoveSpeed = 35f;
        [UnityEngine.SerializeField]
        protected Curve _MoveCurve = Ease.Linear;
        /// <summary>
        /// Used by SetAlpha, SetColor and MoveCharacter; the fade-in in InitializePrefabInstance
        /// passes the default curve instead.
        /// </summary>
        [UnityEngine.SerializeField]
        protected Curve _FadeCurve;

        [UnityEngine.SerializeField]
        public Layer CharacterLayer;
        /// <summary>
        /// Filled only while serializing and emptied after deserializing, so it is not a live view
        /// of the nodes.
        /// </summary>
        [UnityEngine.SerializeField]
        protected List<NodeInfo> AllNodes;

        /// <summary>
        /// Static, so node registration is shared and keyed by GameObject name; a duplicate name
        /// replaces the earlier entry.
        /// </summary>
        private static Dictionary<string, NodeInfo> CharacterNodes = new();
        /// <summary>
        /// The serialized state captured in OnEnable, which ResetToDefault and OnDisable write
        /// back.
        /// </summary>
        private string InitialJson;

        /// <summary>
        /// Added to the fade-out target position.
        /// </summary>
        private static readonly UnityEngine.Vector3 NodeZPositionOffset = new(0, 0, 0.001f);
        /// <summary>
        /// Half a second, the default for alpha and color changes and for each half of
        /// MoveCharacter.
        /// </summary>
        private const float DefaultFadeDuration = 0.5f;
        /// <summary>
        /// The default node name for SetCharacterAtNode.
        /// </summary>
        public const string DefaultNode = "Center";

        /// <summary>
        /// A copied list, so callers can clear nodes while walking it.
        /// </summary>
        private static List<NodeInfo> OccupiedNodes => CharacterNodes.Values.Where(x => x.IsOccupied).ToList();

        /// <summary>
        /// Setting either property re-snaps every occupied node, without tweening.
        /// </summary>
        public UnityEngine.Vector3 CharacterNodeOffset
        {
            get => this._CharacterNodeOffset;
            set
            {
                this._CharacterNodeOffset = value;
                this.UpdatePoseSettings();
            }
        }
        public float CharacterScalar
        {
            get => this._CharacterScalar;
            set
            {
                this._CharacterScalar = value;
                this.UpdatePoseSettings();
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            // Clamps the move duration to a tiny positive value; an inspector value of 0 becomes
            // 0.0000001.
            this._MoveSpeed = UnityEngine.Mathf.Max(0.0000001f, this._MoveSpeed);
            this.UpdatePoseSettings();
        }

        /// <summary>
        /// Restores each saved node, then empties AllNodes since it only carries data between saves
        /// and the live dictionary.
        /// </summary>
        public void OnAfterDeserialize()
        {
            foreach (var node in this.AllNodes)
            {
                node.Deserialize();
            }
            this.AllNodes.Clear();
        }

        /// <summary>
        /// A new list is built each time, so earlier snapshots are not mutated.
        /// </summary>
        public void OnBeforeSerialize()
        {
            // Snapshots every registered node, including empty ones, so their fade directions are
            // saved too.
            this.AllNodes = new List<NodeInfo>(CharacterNodes.Count);
            foreach (var node in CharacterNodes.Values)
            {
                this.AllNodes.Add(node);
            }
        }

        /// <summary>
        /// Handlers are connected on PoseManager.Instance for the game loaded, reset, debug room
        /// and initial assets events.
        /// </summary>
        protected override void OnSetAsInstance()
        {
            base.OnSetAsInstance();
            GameSession.Game.GameSession.Connect("GameLoaded", PoseManager.Instance.OnGameLoaded);

            GameSession.Game.GameSession.Connect("ResetState", PoseManager.Instance.OnResetState);
            GameSession.Game.GameSession.Connect("DebugRoomLoaded", PoseManager.Instance.OnDebugRoomLoaded);
            GameSession.Game.GameSession.Connect("InitialAssetsLoaded", PoseManager.Instance.OnInitialAssetsLoaded);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The asset state at enable is kept as JSON so resets and disabling return it to its
            // starting values.
            this.InitialJson = UnityEngine.JsonUtility.ToJson(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            UnityEngine.JsonUtility.FromJsonOverwrite(this.InitialJson, this);
        }

        /// <summary>
        /// Publishes the current fade speed to the Yarn variable storage.
        /// </summary>
        private void OnInitialAssetsLoaded(EventData data)
        {
            Pelbelia.Yarn.VariableStorage.SetVariable("$PTemp.FadeSpeed", new global::Yarn.Value(this._FadeSpeed));   
        }

        private void OnDebugRoomLoaded(EventData obj)
        {
            this.ResetToDefault();
        }

        private void OnResetState(EventData obj)
        {
            this.ResetToDefault();
        }

        /// <summary>
        /// Nodes are cleared instantly with variables removed before the serialized fields are
        /// restored from InitialJson.
        /// </summary>
        public void ResetToDefault()
        {
            ClearAllNodes(true);
            UnityEngine.JsonUtility.FromJsonOverwrite(this.InitialJson, this);
        }

        /// <summary>
        /// Iterates over OccupiedNodes, which is a copy, so clearing nodes while looping does not
        /// disturb the enumeration.
        /// </summary>
        public static void ClearAllNodes(bool instant = false, bool clearVariables = true)
        {
            foreach (var node in OccupiedNodes)
            {
                node.ClearNode(instant, clearVariables);
            }
        }

        /// <summary>
        /// Only occupied nodes whose TypeOfNode matches are cleared, with every clearing option
        /// passed on.
        /// </summary>
        public static void ClearAllNodesOfType(CharacterNode.NodeType type, bool instant = false, bool clearVariables = true, bool clearStoredInfo = true, bool resetNode = false, FadeDirection fadeDirection = FadeDirection.None)
        {
            foreach (var node in OccupiedNodes.Where(i => i.Node.TypeOfNode == type).ToList())
            {
                if (node.Node.TypeOfNode == type)
                {
                    node.ClearNode(instant, clearVariables, clearStoredInfo, resetNode, fadeDirection);
                }
            }
        }

        /// <summary>
        /// An unknown node name is ignored.
        /// </summary>
        public static void ClearNode(string nodeName, bool instant = false, bool clearVariables = true, bool clearStoredInfo = true, bool resetNode = false, FadeDirection fadeDirection = FadeDirection.None)
        {
            if (CharacterNodes.TryGetValue(nodeName, out var info))
            {
                info.ClearNode(instant, clearVariables, clearStoredInfo, resetNode, fadeDirection);
            }
        }

        private void OnGameLoaded(EventData data)
        {
            var info = (SaveGameManager.SaveFileInfo)(data as EventData<SaveGameManager.SaveFileInfo>);
            var json = info.PoseManagerJSON;
            // Applied in PreRoomLoaded: nodes are cleared keeping variables, node objects
            // restored, then pose state overwritten from the save.
            EventRoutine.Create(GameSession.Game.GameSession, "PreRoomLoaded", () =>
            {
                ClearAllNodes(true, false);
                SerializedBehaviour<CharacterNode>.DeserializeObjects(info.CharacterNodes);
                // An empty JSON string leaves the nodes as they were after the clear above.
                if (!string.IsNullOrEmpty(json))
                {
                    UnityEngine.JsonUtility.FromJsonOverwrite(json, this);
                }
            });
        }

        /// <summary>
        /// Re-snaps every occupied node; the property setters and OnValidate call it.
        /// </summary>
        private void UpdatePoseSettings()
        {
            foreach (var node in OccupiedNodes)
            {
                node.UpdatePoseSettings();
            }
        }

        public static void AddCharacterNode(CharacterNode node, FadeDirection fadeInDir = FadeDirection.Center, FadeDirection fadeOutDir = FadeDirection.Center)
        {
            // Re-registering a name clears the old node instantly before replacing it.
            if (CharacterNodes.TryGetValue(node.gameObject.name, out var info))
            {
                info.ClearNode(true);
                UnityEngine.Debug.LogWarning("Overriding node: " + node.gameObject.name);
            }
            // The dictionary entry is replaced by a fresh NodeInfo, so the earlier NodeInfo's
            // stored state is dropped.
            CharacterNodes[node.gameObject.name] = new NodeInfo(node, fadeInDir, fadeOutDir);
        }

        public static void RemoveCharacterNode(string nodeName)
        {
            if (CharacterNodes.TryGetValue(nodeName, out var info))
            {
                // While a game is loading, variables and stored info are kept so the save can
                // restore them.
                bool clear = !SaveGameManager.LoadingGame;
                // The three flags are passed as clearVariables, clearStoredInfo and resetNode, and
                // the removal runs only after the instant clear.
                info.ClearNode(true, clear, clear, clear);
                _ = CharacterNodes.Remove(nodeName);
            }
        }
        /// <summary>
        /// A plain lookup by GameObject name.
        /// </summary>
        public static bool TryGetCharacterNode(string nodeName, out NodeInfo info)
        {
            return CharacterNodes.TryGetValue(nodeName, out info);
        }

        public static NodeInfo GetNodeWithCharacter(string initials)
        {
            // Returns null unless the character's ActiveNode holds an instance that is active in
            // the hierarchy.
            var settings = Settings.GetCharacterSettings(initials);
            // Only returns a node whose instance is active in the hierarchy.
            if (settings && settings.ActiveNode != null && settings.ActiveNode.IsOccupied && settings.ActiveNode.CharacterInstance.gameObject.activeInHierarchy)
            {
                return settings.ActiveNode;
            }
            return null;
        }

        public static NodeInfo GetNodeByInitials(string yarnInitials)
        {
            var settings = Settings.GetCharacterSettings(yarnInitials);
            // Searches every registered node, not just ActiveNode, and returns the first match;
            // when several nodes hold the same character, dictionary enumeration order decides
            // which one is returned.
            return CharacterNodes.Values.FirstOrDefault(x => x.Character == settings);
        }

        /// <summary>
        /// Changes the node's default; a load already under way keeps the directions its
        /// AsyncCharacter copied.
        /// </summary>
        public static void SetCharacterNodeFadeOutDirection(string nodeName, FadeDirection fadeDir)
        {
            if (CharacterNodes.TryGetValue(nodeName, out var info))
            {
                info.FadeOutDirection = fadeDir;
            }
        }

        public static void SetCharacterNodeFadeInDirection(string nodeName, FadeDirection fadeDir)
        {
            if (CharacterNodes.TryGetValue(nodeName, out var info))
            {
                info.FadeInDirection = fadeDir;
            }
        }

        /// <summary>
        /// Hides a relocation behind a fade: fades the character to 0, places it on the target node
        /// instantly, optionally flips it, then fades it to 1.
        /// </summary>
        public static void MoveCharacter(string yarn_initials, string target_node, bool? flip_x = null, string pose = null)
        {
            UnityEngine.Debug.LogFormat("= MoveCharacter =\n yarn_initials: {0}\n target_node: {1}", yarn_initials, target_node);
            // The character is found through GetNodeByInitials, so it can be on any registered
            // node, not only its ActiveNode.
            var charObj = GetNodeByInitials(yarn_initials)?.CharacterInstance;
            var character = charObj?.GetComponent<ICharacter>();
            if (charObj != null)
            {
                // Fades out, moves instantly at zero alpha, then fades back in, so the jump is
                // hidden.
                ActionSequence sequence = new();
                sequence.AddAction(character.GetFade(0f, DefaultFadeDuration, PoseManager.Instance._FadeCurve));
                sequence.Call(() =>
                {
                    SetCharacterAtNode(yarn_initials, target_node, instant: true, startingPose: pose);
                    character.Alpha = 0f;
                    if (flip_x != null)
                    {
                        SetCharacterFlipX(yarn_initials, flip_x.Value);
                    }
                });
                // The fade back goes to 1, not to any stored AlphaOverride.
                sequence.AddAction(character.GetFade(1f, DefaultFadeDuration, PoseManager.Instance._FadeCurve));

                // Driven like other fades; a new Yarn line jumps it to the end, which still
                // performs the move, and the routine stops if the character object is destroyed.
                NodeInfo.MakeInstantCompleteRoutine(charObj, sequence);
            }
            else
            {
                UnityEngine.Debug.LogWarningFormat("Could not find active character with initials '{0}'", yarn_initials);
            }
        }

        /// <summary>
        /// Returns false only when the node name is unknown; otherwise the character is swapped in,
        /// or a load is started, and true is returned.
        /// </summary>
        public static bool SetCharacterAtNode(string yarnInitials, string nodeName = DefaultNode, bool swap = false, string startingPose = null, bool instant = false, bool allowMultiple = false, bool clearVariables = true, NodeTransformation transformation = null, System.Action<NodeInfo> onAfterCharacterLoaded = null)
        {
            var settings = Settings.GetCharacterSettings(yarnInitials);
            if (CharacterNodes.TryGetValue(nodeName, out var info))
            {
                if (transformation != null)
                {
                    // TransformInfo holds the instance's transform from before the node is
                    // transformed.
                    TransformInfo before = default;
                    // The old transform is kept and restored after the node changes, so an
                    // on-screen character tweens to the new spot instead of jumping.
                    var tweenToNewSpot = info.IsOccupied && !instant && info.CharacterInstance.activeInHierarchy;
                    if (tweenToNewSpot)
                    {
                        before = new TransformInfo(info.CharacterInstance.transform);
                    }
                    info.Node.ApplyTransformation(transformation);
                    if (tweenToNewSpot)
                    {
                        before.CopyTo(info.CharacterInstance.transform);
                        // In this branch instant is false, so the instance tweens from its old
                        // transform to the transformed node.
                        info.UpdatePoseSettings(!instant);
                    }
                }
                // Set only when SwapWithNode moved the existing instance, in which case no new
                // load is started.
                bool swapped = false;
                // One character per node unless allowMultiple: it is swapped with the target when
                // both nodes are active and of the same type, otherwise cleared from its old node.
                if (settings && !allowMultiple && settings.ActiveNode != info && settings.ActiveNode != null)
                {
                    // Without a swap, or when the target holds a hidden instance, the target is
                    // cleared first.
                    if (!swap || (info.CharacterInstance && !info.CharacterInstance.activeInHierarchy))
                    {
                        // The stored info on the target is cleared only when the character's
                        // current node is inactive.
                        info.ClearNode(instant, clearVariables, !settings.ActiveNode.Node.isActiveAndEnabled);
                    }

                    // The swap needs the old node to be active and of the same type as the target;
                    // otherwise the old node is cleared.
                    if (settings.ActiveNode.Node.isActiveAndEnabled && settings.ActiveNode.Node.TypeOfNode == info.Node.TypeOfNode)
                    {
                        settings.ActiveNode.SwapWithNode(info, !instant);
                        swapped = true;
                    }
                    else
                    {
                        settings.ActiveNode.ClearNode(instant, clearVariables, !settings.ActiveNode.Node.isActiveAndEnabled);
                    }
                }
                // Also runs when the character already sits on this node, in which case
                // SetCharacter clears it and loads it again.
                if (!swapped)
                {
                    info.SetCharacter(yarnInitials, instant, startingPose, clearVariables: clearVariables);
                }
                else if (!string.IsNullOrEmpty(startingPose))
                {
                    // After a swap only the pose changes, with skipIfSame true.
                    info.SetPose(startingPose, instant, true);
                }

                // The callback runs at most once: either through the reset event after loading, or
                // immediately.
                if (onAfterCharacterLoaded != null)
                {
                    // The callback waits for a pending load, or runs at once when the character is
                    // already present.
                    if (info.IsCharacterLoading)
                    {
                        info.OnAfterCharacterLoadedReset += onAfterCharacterLoaded;
                    }
                    else
                    {
                        onAfterCharacterLoaded(info);
                    }
                }

                return true;
            }
            else
            {
                UnityEngine.Debug.LogWarning("Could not find node: " + nodeName);
                return false;
            }
        }

        /// <summary>
        /// Acts on the character's ActiveNode without checking that it is occupied; unknown
        /// initials do nothing.
        /// </summary>
        public static void SetCharacterPose(string yarnInitials, string poseName, bool instant = false, bool skipIfSame = false)
        {
            var settings = Settings.GetCharacterSettings(yarnInitials);
            if (settings && settings.ActiveNode != null)
            {
                settings.ActiveNode.SetPose(poseName, instant, skipIfSame);
            }
        }

        /// <summary>
        /// Unlike SetCharacterPose, this targets a node by name and requires it to be occupied.
        /// </summary>
        public static void SetNodePose(string nodeName, string poseName, bool instant = false, bool skipIfSame = false)
        {
            if (CharacterNodes.TryGetValue(nodeName, out var node) && node.IsOccupied)
            {
                node.SetPose(poseName, instant, skipIfSame);
            }
        }

        /// <summary>
        /// SetAlpha itself defers the change when the node is still loading.
        /// </summary>
        public static void SetCharacterAlpha(string yarnInitials, float alpha, float duration = DefaultFadeDuration)
        {
            var settings = Settings.GetCharacterSettings(yarnInitials);
            if (settings && settings.ActiveNode != null)
            {
                settings.ActiveNode.SetAlpha(alpha, duration);
            }
        }

        public static void SetCharacterColor(string yarnInitials, UnityEngine.Color color, float duration = DefaultFadeDuration)
        {
            var settings = Settings.GetCharacterSettings(yarnInitials);
            if (settings && settings.ActiveNode != null)
            {
                settings.ActiveNode.SetColor(color, duration);
            }
        }

        /// <summary>
        /// There is no deferral while loading, but InitializePrefabInstance reads FlipxOverride
        /// when the load finishes, so the stored value still reaches the new instance.
        /// </summary>
        public static void SetCharacterFlipX(string yarnInitials, bool value)
        {
            var settings = Settings.GetCharacterSettings(yarnInitials);
            if (settings && settings.ActiveNode != null)
            {
                settings.LocalVariables.SetValue("FlipxOverride", new global::Yarn.Value(value), true);
                if (settings.ActiveNode.CharacterInstance)
                {
                    settings.ActiveNode.CharacterInstance.GetComponent<ICharacter>().FlipX = value;
                }
            }
        }

        /// <summary>
        /// Returns the node's world position.
        /// </summary>
        public static UnityEngine.Vector3 GetNodePosition(string nodeName)
        {
            if (!CharacterNodes.TryGetValue(nodeName, out var node))
            {
                // An unknown node name yields the zero vector.
                return new UnityEngine.Vector3();
            }

            return node.NodePos.position;
        }
    }
}

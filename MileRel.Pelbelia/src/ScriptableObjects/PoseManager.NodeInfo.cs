namespace MileRel.Pelbelia.ScriptableObjects
{
    using ActionSystem;

    public partial class PoseManager
    {
        public partial class NodeInfo
        {
            /// <summary>
            /// Empties the node and cancels a pending load. Unless clearStoredInfo is set, a room
            /// node remembers its character so it returns when the next dialogue closes. The
            /// instance fades out and is then destroyed, or goes at once when instant; None as the
            /// direction means the node's own fade-out direction.
            /// </summary>
            public void ClearNode(bool instant = false, bool clearVariables = true, bool clearStoredInfo = true, bool resetNode = false, FadeDirection fadeDirection = FadeDirection.None)
            {
                var instance = this.CharacterInstance;
                if (this.IsOccupied)
                {
                    if (clearStoredInfo)
                    {
                        this.Node.CurrentNodeInfo.Clear();
                        this.Node.ClearNodeInfo();
                    }
                    else
                    {
                        this.Node.ApplyPostNodeSettings(this, instance);
                    }
                }
                if (clearVariables)
                {
                    this.ClearVariables();
                }

                // The pose goes before the initials, since its setter finds the character by them.
                this.CurrentPose = null;
                this._YarnInitials = null;
                this.LoadingCharacterInfo = null;
                this.CharacterInstance = null;
                if (resetNode)
                {
                    this.Node.ResetTransform();
                }

                if (!instance)
                {
                    return;
                }
                if (instant)
                {
                    UnityEngine.Object.Destroy(instance);
                    return;
                }
                var direction = fadeDirection == FadeDirection.None ? this.FadeOutDirection : fadeDirection;
                var seq = new ActionSequence();
                MakeFadeRoutine(instance, 0f, new FadeData(instance, direction, false), seq, PoseManager.Instance._FadeCurve);
                seq.Call(() => UnityEngine.Object.Destroy(instance));
            }

            /// <summary>
            /// A pose of the prefab on the node is set on the character in place; a pose of another
            /// prefab replaces the instance with that prefab, keeping the character's variables.
            /// While a load is pending the pose waits for it.
            /// </summary>
            public void SetPose(string poseName, bool instant = false, bool skipIfSame = false)
            {
                if (string.IsNullOrEmpty(poseName) || (skipIfSame && poseName == this.CurrentPose))
                {
                    return;
                }
                if (this.IsCharacterLoading)
                {
                    this.OnAfterCharacterLoadedReset += info => info.SetPose(poseName, instant, skipIfSame);
                    return;
                }
                if (!this.IsOccupied)
                {
                    return;
                }

                var poseRef = this.Character.PoseDatabase.GetAsset(poseName);
                if (Equals(poseRef?.RuntimeKey, this.CharacterAssetRef?.RuntimeKey) || this.Character.IsPoseOnSamePrefab(poseName, this.CharacterInstance))
                {
                    this.CurrentPose = poseName;
                    this.CharacterInstance.GetComponent<ICharacter>().Pose = poseName;
                }
                else
                {
                    this.SetCharacter(this.YarnInitials, instant, poseName, this.DialogueData, false);
                }
            }
        }
    }
}

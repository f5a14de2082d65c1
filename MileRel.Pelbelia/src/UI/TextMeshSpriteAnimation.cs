/*
 * Animates a sprite inside a TextMeshPro text by swapping the sprite tag at one character for a
 * tag that names the next frame, at FrameRate frames per second.
 */
using UnityEngine;
using TMPro;

namespace MileRel.Pelbelia.UI
{
    public class TextMeshSpriteAnimation : TMP_SpriteAnimator
    {
        public TMP_SpriteAsset AnimatedAsset;
        public int CharacterIndex;
        public int StartFrame;
        public int EndFrame;
        public int FrameRate;
        int CurrentFrame;
        float TimePassed;
        TMP_Text TextComp;

        void Start()
        {
            TextComp = GetComponent<TMP_Text>();
            CurrentFrame = StartFrame;
        }

        void Update()
        {
            TimePassed += Time.deltaTime;
            // FrameRate 10 advances a frame each 0.1 seconds; frames run from StartFrame to
            // EndFrame - 1, since reaching EndFrame wraps back.
            if (TimePassed >= (1f / FrameRate))
            {
                CurrentFrame++;
                if (CurrentFrame >= EndFrame)
                {
                    CurrentFrame = StartFrame;
                }
                // The sprite tag behind the animated character is rewritten to show the current frame.
                string text = TextComp.text;
                // The character's position in the source text is taken as the tag's start, and
                // everything from there up to and including the next '>' is replaced.
                int tagStart = TextComp.textInfo.characterInfo[CharacterIndex].index;
                TextComp.text = text.Substring(0, tagStart) + $"<sprite=\"{AnimatedAsset.name}\" index={CurrentFrame}>" + text.Substring(text.IndexOf('>', tagStart) + 1);
                TextComp.ForceMeshUpdate();
                TimePassed = 0f;
            }
        }
    }
}

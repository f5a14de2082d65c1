/*
 * Strips tags from the text, then reinserts each one, expanded where the tag processor can and as
 * written otherwise.
 */
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;

namespace MileRel.Pelbelia.Yarn
{
    public static class TextPreprocessor
    {
        public static string PreprocessText(string input)
        {
            string output = TagProcesser.TrimRichText(input, out var tags);
            output = TagProcesser.ProcessCustomTags(output, tags, true);
            return output;
        }
    }
}

/*
 * Finds rich-text tags in dialogue text and replaces them. TrimRichText scans with GetNextTag,
 * cuts out the chosen tags and records each one's position in the original text. ProcessCustomTags
 * then puts text back at those positions, expanding custom tags through CustomTags and
 * self-closing ones into localized lines or statement results. Expanded text goes back through
 * TextPreprocessor, so it may hold tags of its own. FillInSplitTags separately rebalances the i, b
 * and color styles across pieces of split text.
 */
using System;
using System.Collections.Generic;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.IList;
using UnityEngine;

namespace MileRel.Pelbelia.Yarn
{
    public static class TagProcesser
    {
        /// <summary>
        /// Expects the trimmed text and the TagInfo list from TrimRichText, whose indexes are in
        /// original-text coordinates; offset maps them onto the message as it grows and shrinks.
        /// Handled tags, and unhandled ones when addInUnused is set, are removed from tagList, so
        /// the caller's list ends up holding only the tags left out.
        /// </summary>
        public static string ProcessCustomTags(string message, List<TagInfo> tagList, bool addInUnused = false)
        {
            int offset = 0;

            for (int i = 0; i < tagList.Count; i++)
            {
                string newTag = null;

                // Custom tags expand whether paired or self-closing; other tags expand only when
                // self-closing, so a paired standard tag gets null here.
                if (tagList[i].IsCustom)
                    newTag = tagList[i].CustomBehaviorFunc();
                else if (tagList[i].IsSelfClosing)
                    newTag = ParseVariableTag(tagList[i]);

                if (newTag != null)
                {
                    message = message.Insert(tagList[i].Index + offset, newTag);

                    // Later indexes count the removed tag's full text, so the shift is the length
                    // difference. For "a<sp/>b<br/>", trimmed to "ab", the space goes in at 1 and
                    // offset becomes 1 - 5 = -4, so "<br/>" at 7 lands at 3, giving "a b\n".
                    offset += newTag.Length - tagList[i].TagText.Length;

                    tagList.RemoveAt(i);
                    i--;
                }
                else
                {
                    // With addInUnused the original tag text goes back in with no shift. Otherwise
                    // the tag stays out, and because later indexes still count its length, offset
                    // drops by that length.
                    if (addInUnused)
                    {
                        newTag = tagList[i].TagText;

                        message = message.Insert(tagList[i].Index + offset, newTag);

                        offset += newTag.Length - tagList[i].TagText.Length;

                        tagList.RemoveAt(i);
                        i--;
                    }
                    else
                        offset -= tagList[i].TagText.Length;
                }
            }

            return message;
        }

        /// <summary>
        /// Names starting with "line:" are looked up whole, prefix included, in the dialogue string
        /// table; any other name is run as a dialogue statement.
        /// </summary>
        public static string ParseVariableTag(TagInfo info)
        {
            string tagName = info.TagName;
            if (tagName.StartsWith("line:"))
                return ParseLineTag(tagName);

            return ParseFunctionCall(tagName);
        }

        public static bool TryGetLineTag(string lineTag, out string newLine)
        {
            return DialogueManager.Instance.Dialogue.GetStringTable().TryGetValue(lineTag, out newLine);
        }

        static string ParseLineTag(string lineTag)
        {
            //Parse Localized String!
            string newLine;
            // On a miss, newLine is null, so the tag is left unhandled.
            if (!TryGetLineTag(lineTag, out newLine))
                Debug.LogWarning("Failed to find line with tag: " + lineTag);
            else
                newLine = TextPreprocessor.PreprocessText(newLine);
            return newLine;
        }

        /// <summary>
        /// Only InvalidOperationException is caught, and the tag name itself is then used as the
        /// text; other exceptions reach the caller.
        /// </summary>
        static string ParseFunctionCall(string function)
        {
            string newLine;
            try
            {
                newLine = DialogueManager.Instance.ExecuteStatement(function).AsString;
            }
            catch (InvalidOperationException)
            {
                newLine = function;
            }
            
            newLine = TextPreprocessor.PreprocessText(newLine);

            return newLine;
        }

        /// <summary>
        /// Each name's position here is the ValidTagIndex that FillInSplitTags records and later
        /// uses to rebuild the closing tag.
        /// </summary>
        private static readonly string[] ValidTags = { "i", "b", "color" };
        
        /// <summary>
        /// Walks the text tag by tag, removing those whose Type shares a bit with tagType and
        /// stepping over the rest. For "a&lt;b&gt;c&lt;/b&gt;" with both types, it returns "ac"
        /// with "&lt;b&gt;" at index 1 and "&lt;/b&gt;" at 5, their places in the original text.
        /// </summary>
        public static string TrimRichText(string inputText, out List<TagInfo> outInfo, TagType tagType = TagType.Both)
        {
            string originalText = inputText;

            outInfo = new List<TagInfo>();

            Stack<TagInfo> stack = new Stack<TagInfo>();

            int currentIndex = 0;
            // blockSize tracks how far the scan has got in original-text coordinates, while
            // currentIndex is the position in the shrinking inputText.
            int blockSize = currentIndex;

            while (currentIndex < inputText.Length && GetNextTag(inputText.Substring(currentIndex, inputText.Length - currentIndex), out TagInfo info))
            {
                currentIndex += info.Index;

                info.Index += blockSize;
                blockSize = info.Index;

                if (info.IsOpening)
                {
                    if (!info.IsSelfClosing)
                        stack.Push(info);

                    if ((info.Type & tagType) > 0)
                    {
                        outInfo.Add(info);
                        // After the removal, currentIndex already points at the text that followed
                        // the tag, so it does not advance.
                        inputText = inputText.Remove(currentIndex, info.TagText.Length);
                    }
                    else
                    {
                        currentIndex += info.TagText.Length;
                    }

                    blockSize += info.TagText.Length;
                }
                else
                {
                    // A closing tag with nothing open, or whose ValidTagIndex differs from the
                    // innermost open tag, aborts the whole pass: the list is cleared and the
                    // untouched text is returned.
                    if (stack.Count == 0 || stack.Peek().ValidTagIndex != info.ValidTagIndex)
                    {
                        outInfo.Clear();
                        return originalText;
                    }
                    else
                    {
                        if ((info.Type & tagType) > 0)
                        {
                            outInfo.Add(info);
                            inputText = inputText.Remove(currentIndex, info.TagText.Length);
                        }
                        else
                        {
                            currentIndex += info.TagText.Length;
                        }

                        blockSize += info.TagText.Length;
                    }

                    // TagInfo is a class, so linking the pair here also updates the entries
                    // already added to outInfo.
                    TagInfo openingInfo = stack.Pop();

                    openingInfo.OtherEndIndex = info.Index;
                    info.OtherEndIndex = openingInfo.Index;
                }
            }

            return inputText;
        }

        /// <summary>
        /// Finds the first complete tag in input and reports its position relative to input.
        /// "&lt;color=red&gt;" gives name "color" and AssignedValue "red"; "&lt;sp/&gt;" is
        /// self-closing with name "sp"; "&lt;/b&gt;" is a closing tag named "b". Returns false when
        /// there is no '&lt;', no '&gt;' follows, or the tag is empty like "&lt;&gt;", and that
        /// ends the callers' scans.
        /// </summary>
        public static bool GetNextTag(string input, out TagInfo outInfo)
        {
            outInfo = new TagInfo();

            bool opening = true;

            int startIndex = input.IndexOf('<');

            if (startIndex == -1)
            {
                return false;
            }

            int search = startIndex + 1;
            
            if (search < input.Length && input[search] == '/')
            {
                opening = false;
                search += 1;
            }

            int endIndex = -1;

            for (int i = search; i < input.Length; i++)
            {
                // A later "</" before the '>' restarts the tag there, so "<x</b>" yields "</b>". A
                // '<' without '/' is stepped over along with the character after it, and the first
                // start is kept.
                if(input[i] == '<')
                {
                    i++;
                    if(i < input.Length && input[i] == '/')
                    {
                        startIndex = i - 1;
                        search = i + 1;
                        opening = false;
                    }
                    continue;
                }
                if (input[i] == '>')
                {
                    endIndex = i;
                    break;
                }
            }
            if (endIndex == -1)
            {
                return false;
            }

            if (endIndex - search <= 0)
            {
                return false;
            }

            endIndex -= startIndex;

            string rich_text = input.Substring(startIndex, endIndex + 1);

            int equalIndex = rich_text.IndexOf('=');

            bool isSelfClosing = rich_text[endIndex - 1] == '/';
            if (isSelfClosing)
                endIndex -= 1;

            bool isAssigned = true;
            string assigned = "";

            if (equalIndex == -1)
            {
                equalIndex = endIndex;
                isAssigned = false;
            }
            else
                assigned = rich_text.Substring(equalIndex + 1, endIndex - (equalIndex + 1));

            int excludeSize = "<".Length;

            if (!opening)
            {
                excludeSize += "/".Length;
            }

            string tag = rich_text.Substring(excludeSize, equalIndex - excludeSize);

            outInfo.AssignedValue = assigned;
            outInfo.TagName = tag;
            outInfo.IsAssigned = isAssigned;
            outInfo.Index = startIndex;
            outInfo.TagText = rich_text;
            outInfo.IsOpening = opening;
            outInfo.IsSelfClosing = isSelfClosing;

            // The custom lookup uses the bare name whatever the tag's form, so "</sp>" is custom
            // too; such tags get only the Custom type bit.
            if(CustomTags.CustomTagsList.TryGetValue(tag, out ICustomTag action))
            {
                outInfo.IsCustom = true;
                outInfo.CustomBehaviorFunc = action.GetFullTag;
                return true;
            }

            outInfo.Type = TagType.Standard;
            return true;
        }

        public class TagInfo
        {
            public int Index;
            public int OtherEndIndex;
            public string TagText;
            public int ValidTagIndex;
            public bool IsOpening;
            public bool IsSelfClosing;
            /// <summary>
            /// GetNextTag sets exactly one bit: Custom for names in CustomTagsList, Standard
            /// otherwise.
            /// </summary>
            public TagType Type;

            public bool IsCustom
            {
                get
                {
                    return (Type & TagType.Custom) != 0;
                }

                set
                {
                    if (value)
                        Type |= TagType.Custom;
                    else
                        Type &= ~TagType.Custom;
                }
            }
            public bool IsAssigned;

            public string TagName;
            public string AssignedValue;

            public Func<string> CustomBehaviorFunc;
        }

        [Flags]
        public enum TagType
        {
            Custom      = 1 << 0,
            Standard    = 1 << 1,
            Both        = Custom | Standard
        }

        /// <summary>
        /// Balances each piece of split text for the ValidTags styles: a piece starts with the
        /// style tags still open from earlier pieces and ends with closings for those still open at
        /// its end. ["&lt;b&gt;a", "b&lt;/b&gt;"] becomes ["&lt;b&gt;a&lt;/b&gt;",
        /// "&lt;b&gt;b&lt;/b&gt;"].
        /// </summary>
        public static void FillInSplitTags(string[] splitWords)
        {
            List<TagInfo> lastTags = new List<TagInfo>();
            TagInfo newInfo;

            for (int i = 0; i < splitWords.Length; i++)
            {
                int startIndex = 0;

                // Each carried tag is prepended, so the list order is reversed at the front; the
                // closings appended below in list order then close the innermost first.
                foreach (var tag in lastTags)
                {
                    splitWords[i] = tag.TagText + splitWords[i];
                    startIndex += tag.TagText.Length;
                }

                // Scanning starts after the prepended tags so they are not counted twice.
                string remaining = splitWords[i].Substring(startIndex, splitWords[i].Length - startIndex);

                while (GetNextTag(remaining, out newInfo))
                {
                    // Only the styles in ValidTags are carried over; other tags stay where they are.
                    newInfo.ValidTagIndex = Array.IndexOf(ValidTags, newInfo.TagName);
                    if (newInfo.IsOpening)
                    {
                        if (!newInfo.IsSelfClosing && newInfo.ValidTagIndex != -1)
                            lastTags.Add(newInfo);
                    }
                    else
                    {
                        // A closing tag pops the last tracked style only when the two share a
                        // ValidTagIndex; otherwise the list is unchanged.
                        if (lastTags.Count != 0 && lastTags.Back().ValidTagIndex == newInfo.ValidTagIndex)
                            lastTags.PopBack();
                    }
                    // newInfo.Index is relative to remaining, so it is added to startIndex to move
                    // past the whole tag.
                    startIndex += newInfo.Index + newInfo.TagText.Length;
                    remaining = splitWords[i].Substring(startIndex, splitWords[i].Length - startIndex);
                }

                foreach (var tag in lastTags)
                {
                    // Each close is built from ValidTags by ValidTagIndex, set when the tag was
                    // read above.
                    splitWords[i] = splitWords[i] + string.Format("</{0}>", ValidTags[tag.ValidTagIndex]);
                }
            }
        }
    }
}

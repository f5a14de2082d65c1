/*
 * Keeps one global table from tag name to ICustomTag, which the tag processor checks to decide
 * whether a tag is custom. The static constructor fills it before first use: "sp" and "br" give
 * fixed text, and the four CC_ tags read the current character's names from the "CC" character
 * settings each time they are expanded. Registration skips empty names and keeps the first entry
 * for a name.
 */
using System.Collections.Generic;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;

namespace MileRel.Pelbelia.Yarn
{
    public static class CustomTags
    {
        public static readonly string ContinuePageTag;

        static CustomTags()
        {
            ContinuePageTag = "<cp/>";

            CustomTagsList = new Dictionary<string, ICustomTag>();

            // Fixed replacements, so "<sp/>" expands to a space and "<br/>" to a newline.
            AddReplacementTag("sp", " ");
            AddReplacementTag("br", "\n");

            // The getter is called on every expansion, so the text follows the current "CC"
            // settings rather than their state at startup.
            AddReplacementTag("CC_First", new PropertyTag(new PropertyDelegate<string>(GetCurrentCharacterFirstName, null)));
            AddReplacementTag("CC_Last", new PropertyTag(new PropertyDelegate<string>(GetCurrentCharacterLastName, null)));
            AddReplacementTag("CC_Nick", new PropertyTag(new PropertyDelegate<string>(GetCurrentCharacterNickname, null)));
            AddReplacementTag("CC_Full", new PropertyTag(new PropertyDelegate<string>(GetCurrentCharacterFullName, null)));

        }

        /// <summary>
        /// Returns null when no "CC" settings exist, and the tag processor then treats the tag as
        /// unhandled.
        /// </summary>
        static string GetCurrentCharacterFirstName()
        {
            var charData = Settings.GetCharacterSettings("CC");
            if (charData != null)
                return charData.FirstNameString;
            return null;
        }

        static string GetCurrentCharacterLastName()
        {
            var charData = Settings.GetCharacterSettings("CC");
            if (charData != null)
                return charData.LastNameString;
            return null;
        }

        static string GetCurrentCharacterNickname()
        {
            var charData = Settings.GetCharacterSettings("CC");
            if (charData != null)
                return charData.NicknameString;
            return null;
        }

        static string GetCurrentCharacterFullName()
        {
            var charData = Settings.GetCharacterSettings("CC");
            if (charData != null)
                return charData.FullName;
            return null;
        }

        public static Dictionary<string, ICustomTag> CustomTagsList;

        public static void AddReplacementTag(string tag, string replacement)
        {
            AddReplacementTag(new CustomNameTag() { TagName = tag, ActualName = replacement });
        }

        /// <summary>
        /// A null or empty name is ignored, and an existing name keeps its first entry; later
        /// additions under it are dropped silently.
        /// </summary>
        public static void AddReplacementTag(string tag, ICustomTag replacement)
        {
            if (string.IsNullOrEmpty(tag))
                return; 
            if (!CustomTagsList.ContainsKey(tag))
                CustomTagsList.Add(tag, replacement);
        }

        public static void AddReplacementTag(ICustomNameTag tag)
        {
            if (string.IsNullOrEmpty(tag.TagName))
                return;
            if (!CustomTagsList.ContainsKey(tag.TagName))
                CustomTagsList.Add(tag.TagName, tag);
        }

        /// <summary>
        /// Removes by name only, so whatever entry holds tag.TagName goes, even if it is another
        /// object.
        /// </summary>
        public static void RemoveReplacementTag(ICustomNameTag tag)
        {
            if (CustomTagsList.ContainsKey(tag.TagName))
                CustomTagsList.Remove(tag.TagName);
        }
    }
}

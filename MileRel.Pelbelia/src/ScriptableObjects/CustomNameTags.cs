/*
 * Defines serializable name tags. CustomName returns its stored name. CustomNameTag wraps that
 * name in a color tag plus prefix and postfix rich-text tags. CustomGroupedTags splits a
 * '+'-separated string, looks each part up in CustomTags.CustomTagsList, and joins the found names
 * inside the same wrapping. RichTextTags builds its color tag from WrappingColor.
 */
using System.Collections.Generic;
using MileRel.Pelbelia.Yarn;
using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[System.Serializable]
	public class NameTagPair
	{
		public string Tag;
		public string Name;
	}
	
	[System.Serializable]
	public class CustomName : ICustomNameTag
	{
		[SerializeField] private NameTagPair _NameTagPair = new NameTagPair();
		
		public NameTagPair NameTagPair { get => _NameTagPair; set => _NameTagPair = value; }
		public string TagName { get => _NameTagPair.Tag; set => _NameTagPair.Tag = value; }
		public string ActualName { get => _NameTagPair.Name; set => _NameTagPair.Name = value; }

		public virtual string GetFullTag()
		{
			return ActualName;
		}
	}

	[System.Serializable]
	public class CustomNameTag : CustomName, IWrappedTag
	{
		[SerializeField] private RichTextTags _Tags = new RichTextTags();

		public RichTextTags Tags { get => _Tags; set => _Tags = value; }

		public override string GetFullTag()
		{
			return WrapText(ActualName);
		}

		public string WrapText(string text)
		{
			// Example: WrappingColor opaque red, no prefix or postfix, and "Ann" gives
			// "<color=#FF0000FF>Ann</color>".
			return $"{_Tags.ColorOpeningTag}{_Tags.PrefixTags}{text}{_Tags.PostfixTags}{_Tags.ColorClosingTag}";
		}
	}

	[System.Serializable]
	public class RichTextTags
	{
		public string ColorOpeningTag => $"<color=#{ColorUtility.ToHtmlStringRGBA(WrappingColor)}>";
		public string ColorClosingTag => "</color>";

		/// <summary>
		/// Prefix and postfix are not serialized, so they are unset after loading until code
		/// assigns them. Unset values add nothing to interpolated strings.
		/// </summary>
		[System.NonSerialized]
		public string PrefixTags;
		[System.NonSerialized]
		public string PostfixTags;
		
		[HideInInspector]
		public Color WrappingColor;
	}

	[System.Serializable]
	public class CustomGroupedTags : IWrappedTag
	{
		[Tooltip("Tags are seperated by '+'.")]
		[SerializeField] private string _TagName;
		
		public string TagName
		{
			get => _TagName;
			set
			{
				_TagName = value;
				UpdateReferencedTags();
			}
		}

		/// <summary>
		/// Parts are not trimmed, so "Ann + Bo" looks up "Ann " and " Bo". Parts with no entry are
		/// skipped.
		/// </summary>
		public void UpdateReferencedTags()
		{
			ReferencedTags.Clear();
			string[] tags = _TagName.Split('+');
			foreach (string tag in tags)
			{
				if (CustomTags.CustomTagsList.TryGetValue(tag, out ICustomTag outTag))
				{
					ReferencedTags.Add(outTag);
				}
			}
		}
		
		/// <summary>
		/// This setter leaves ReferencedTags as it is. Only the TagName setter rebuilds the list.
		/// </summary>
		public string ActualName { get => _TagName; set => _TagName = value; }
		
		[SerializeField] private RichTextTags _Tags = new RichTextTags();
		public RichTextTags Tags { get => _Tags; set => _Tags = value; }

		/// <summary>
		/// Not serialized, so the list is empty after loading until UpdateReferencedTags runs.
		/// </summary>
		private List<ICustomTag> ReferencedTags = new List<ICustomTag>();

		/// <summary>
		/// Joins non-empty names with single spaces and drops the trailing space: "Ann", "" and
		/// "Bo" give "Ann Bo" inside the tags. With no names, only the wrapping tags are returned.
		/// </summary>
		public string GetFullTag()
		{
			string result = _Tags.ColorOpeningTag + _Tags.PrefixTags;
			bool addedName = false;
			
			foreach (ICustomTag nameTag in ReferencedTags)
			{
				if (!string.IsNullOrEmpty(nameTag.ActualName))
				{
					result += nameTag.ActualName;
					result += " ";
					addedName = true;
				}
			}

			if (addedName)
			{
				result = result.Remove(result.Length - 1);
			}

			result += _Tags.PostfixTags + _Tags.ColorClosingTag;
			
			return result;
		}
	}
}

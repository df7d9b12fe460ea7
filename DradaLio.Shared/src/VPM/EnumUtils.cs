/*
 * Reflection helpers that read Category and Description attributes from enum fields. The attribute
 * readers look up the field named by the value. Parse matches a string against every value's short
 * description first, and only then against the enum names through Enum.Parse. Converter and
 * ValueUnitsPair use Parse to turn category names and unit text into enum values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace VPM
{
	static public class EnumUtils
	{
		/// <summary>
		/// Gets array of all properties(enum) contained in passed in category
		/// </summary>
		/// <param name="categoryName">Category (specified in the Attribute above the property)</param>
		/// <returns>Matched properties(enum)s, or empty array</returns>
		public static T[] GetEnumsByCategory<T>(string categoryName)
		{
			var values = new List<T>();
	
			foreach (var field in typeof(T).GetFields())
			{
				// Only an exact category string match counts; the enum's instance value field
				// carries no Category attribute, so it is never added.
				var match = ((CategoryAttribute[])field.GetCustomAttributes(typeof(CategoryAttribute), false)).Count(c => c.Category.Equals(categoryName));
				if (match > 0)
				{
					values.Add((T)field.GetValue(field));
				}
			}
			
			return values.ToArray();
		}

		public static string GetCategory(this Enum value)
		{
			CategoryAttribute[] attributes = (CategoryAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(CategoryAttribute), false);
			// Only the first Category attribute is used; a field with none gives null.
			return attributes.Length > 0 ? attributes[0].Category : null;
		}

		public static string GetDescription(this Enum value)
		{
			DescriptionAttribute[] attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

			// With two Description attributes the shorter text is returned, and on equal length
			// the second one; GetLongDescription picks the longer. Any other count falls back to
			// the value's name.
			if (attributes.Length == 2)
			{
				return (attributes[0].Description.Length < attributes[1].Description.Length) ? attributes[0].Description : attributes[1].Description;
			}
			else if (attributes.Length == 1)
			{
				return attributes[0].Description;
			}
			else
			{
				return value.ToString();
			}
		}

		public static string GetLongDescription(this Enum value)
		{
			DescriptionAttribute[] attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

			if (attributes.Length == 2)
			{
				return (attributes[0].Description.Length > attributes[1].Description.Length) ? attributes[0].Description : attributes[1].Description;
			}
			else if (attributes.Length == 1)
			{
				return attributes[0].Description;
			}
			else
			{
				return value.ToString();
			}
		}

		/// <summary>
		/// Parses the string to enum by first comparing the description attributes, then by the
		/// enum item names (i.e. the non-string representation).
		/// </summary>
		public static T Parse<T>(string value)
		{
			return (T)Parse(typeof(T), value, false);
		}

		/// <summary>
		/// Every value's short description from GetDescription is tried before names, so a
		/// description wins over another member's name with the same text; if nothing matches,
		/// Enum.Parse throws for an unknown name.
		/// </summary>
		private static object Parse(Type enumType, string value, bool ignoreCase)
		{
			foreach (Enum enumItem in Enum.GetValues(enumType))
			{
				string description = enumItem.GetDescription();

				if (ignoreCase)
				{
					description = description.ToLower();
					if (description.Equals(value.ToLower()))
					{
						return enumItem;
					}
				}
				else
				{
					if (description.Equals(value))
					{
						return enumItem;
					}
				}
			}

			// Fall back to default behavior
			return Enum.Parse(enumType, value, ignoreCase);
		}
	}
}

using System;
using System.Collections.Generic;

namespace VPM
{
	public class AutoDictionary<K,V> : Dictionary<K,V>
	{
		/// <summary>
		/// Reading a missing key inserts and returns a new value, so reads change Count. V needs a
		/// public parameterless constructor. Reads through a base Dictionary reference skip this
		/// and throw instead.
		/// </summary>
		public new V this[K key] 
		{ 
			get
			{
				// Check if the dictionary contains doesn't contains the key so it doesn't have to worry
				// about KeyNotFoundExceptions from the base dictionary type
				if (!base.ContainsKey(key))
				{
					// If the value being stored is a Nullable type, create a base type of that for setting
					// the dictionary value to be a non-null value
					if (Nullable.GetUnderlyingType(typeof(V)) != null)
					{
						Type t = Nullable.GetUnderlyingType(typeof(V));
						// For int? the stored value is 0, not null.
						base.Add(key, (V)Activator.CreateInstance(t));
					}
					// If not nullable, just a traditional value type
					else
					{
						base.Add(key, Activator.CreateInstance<V>());
					}
				}
				
				// Returns the base value, which should exist by this point
				return base[key];
			}
			set
			{
				// Default set for indexer
				base[key] = value;
			}
		}
	}
}

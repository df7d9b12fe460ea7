using System.Collections.Generic;
using System.Linq;

namespace VPM
{
	public class TwoKeyDictionary<K1,K2,V> : Dictionary<K1,AutoDictionary<K2,V>>
	{
		#region Methods

		/// <summary>
		/// Reading a missing outer key adds an empty inner dictionary. This hides the base indexer,
		/// so a base-typed reference does not auto-add.
		/// </summary>
		public new AutoDictionary<K2,V> this[K1 key] 
		{ 
			get
			{
				// Check if the dictionary contains doesn't contains the key so it doesn't have to worry
				// about KeyNotFoundExceptions from the base dictionary type
				if (!base.ContainsKey(key))
				{
					// Add a new instance of the second dictionary value (non-mapped type)
					base.Add(key, new AutoDictionary<K2,V>());
				}
				
				// Returns the base value, which should exist by this point
				return base[key];
			}
		}
		public bool ContainsKey(K1 key1, K2 key2)
		{
			// Checks the base first so that testing does not create an empty inner dictionary.
			return (base.ContainsKey(key1) && this[key1].ContainsKey(key2));
		}
		public void Merge(TwoKeyDictionary<K1,K2,V> dict)
		{
			foreach (KeyValuePair<K1,AutoDictionary<K2,V>> kvp in dict)
			{
				// Set the key value on this dictionary with the corresponding value from the dict being merged
				base[kvp.Key] = kvp.Value;
			}
		}
		#endregion
	}
}

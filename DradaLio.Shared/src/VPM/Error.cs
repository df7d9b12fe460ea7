/*
 * Plain record of an error: when it happened, an optional number and a description.
 */
using System;

namespace VPM
{
	public class Error
	{
		public DateTime Timestamp {get; set;}
		public int? Number {get; set;}
		public string Description {get; set;}
	}
}

/*
 * Exception type with the standard constructor set, including the protected serialization
 * constructor that [Serializable] exceptions use to rebuild from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace AlveVik
{
	[Serializable]
	public class UntranslatedStringsException : Exception
	{
		public UntranslatedStringsException() { }
		public UntranslatedStringsException(string message) : base(message) { }
		public UntranslatedStringsException(string message, Exception inner) : base(message, inner) { }
		protected UntranslatedStringsException(
			SerializationInfo info,
			StreamingContext context) : base(info, context) { }
	}
}

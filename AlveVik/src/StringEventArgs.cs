/*
 * Carries a single string, set once in the constructor, as event data.
 */
using System;

namespace AlveVik
{
   public class StringEventArgs : EventArgs
   {
      public StringEventArgs(string value)
      {
         Value = value;
      }
	  				 
      public string Value
      {
         get;
      }
   }
}

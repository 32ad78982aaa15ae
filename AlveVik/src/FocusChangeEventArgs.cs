/*
 * Event data carrying whether focus was gained or lost, fixed at construction.
 */
using System;

namespace AlveVik
{
  public class FocusChangeEventArgs : EventArgs
  {
    public enum FocusChange { Gained, Lost }

    public FocusChange Change { get; }

    public FocusChangeEventArgs(FocusChange change)
    {
      Change = change;
    }
  }
}

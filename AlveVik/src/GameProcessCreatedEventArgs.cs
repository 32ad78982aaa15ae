/*
 * Event data holding the Process of a newly created game, set once at construction.
 */
using System;
using System.Diagnostics;

namespace AlveVik
{
  public class GameProcessCreatedEventArgs : EventArgs
  {
    public Process GameProcess { get; }

    public GameProcessCreatedEventArgs(Process gameProcess)
    {
      GameProcess = gameProcess;
    }
  }
}

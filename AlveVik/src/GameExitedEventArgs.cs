/*
 * Event data holding the Process of a game that exited, set once.
 */
using System;
using System.Diagnostics;

namespace AlveVik
{
  public class GameExitedEventArgs : EventArgs
  {
    public Process GameProcess { get; }

    public GameExitedEventArgs(Process gameProcess)
    {
      GameProcess = gameProcess;
    }
  }
}

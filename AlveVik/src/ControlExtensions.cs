using System;
using System.Windows.Forms;

namespace AlveVik
{
  internal static class ControlExtensions
  {
    public static void SafeBeginInvoke(this Control control, Action callback)
    {
      if (control.IsDisposed || !control.IsHandleCreated)
      {
        return;
      }
      try
      {
        if(control.InvokeRequired) { control.BeginInvoke(callback); }
        else { callback();  }
        
      }
      catch (Exception e)
      {
        // It can fail with an invalid handle sometimes, probably because it has 
        // been disposed after the check above.
        SingletonBase<LoggingManager>.Instance.LogException(e);
      }          
    }
  }
}

/*
 * Abstract download job contract: start with a success flag, cancel, and detach a notification
 * handler.
 */
using SharpBits.Base;
using System;

namespace AlveVik
{
  abstract class DownloadJob
  {
    public abstract bool Start();

    public abstract void Cancel();

    public abstract void RemoveJobHandler(EventHandler<JobNotificationEventArgs> eventHandler);
  }
}

/*
 * Captures screen images as ScreenShot objects tagged with the current game id and name.
 * TakeScreenshot copies a window's on-screen rectangle directly. TakeWebScreenshot first asks the
 * page for the contentArea element's page-relative bounds through script. Then, back on the UI
 * thread, it grabs the whole browser window from the screen and crops it to those bounds before
 * calling the callback.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace AlveVik
{
  class ScreenShooter
  {
    public static ScreenShot TakeScreenshot(IntPtr hWnd)
    {
      // Logged before capture, so a capture that then fails is still recorded.
      SingletonBase<LoggingManager>.Instance.LogTookScreenshot(GameEnvironment.CurrentGameId);
      NativeHelpers.RECT appRect;
      NativeHelpers.GetWindowRect(hWnd, out appRect);

      var bounds = new Rectangle(appRect.Left, appRect.Top, appRect.Width, appRect.Height);

      var image = new Bitmap(appRect.Width, appRect.Height);
      using (Graphics g = Graphics.FromImage(image))
      {
        g.CopyFromScreen(new Point(bounds.Left, bounds.Top), Point.Empty, bounds.Size);
      }

      return new ScreenShot(DateTime.Now, GameEnvironment.CurrentGameId, GameEnvironment.CurrentGameName, image);
    }

    public static void TakeWebScreenshot(ManagedChromeBrowser browser, Action<ScreenShot> callback)
    {
      GetContentRect(browser, (Rectangle bounds) =>
      {
        NativeHelpers.RECT appRect;
        NativeHelpers.GetWindowRect(browser.Handle, out appRect);

        // Trim one pixel off the width of the content area.
        bounds.Width--;

        var fullImage = new Bitmap(appRect.Width, appRect.Height);
        using (var graphics = Graphics.FromImage(fullImage))
        {
          var size = new Size(appRect.Width, appRect.Height);
          graphics.CopyFromScreen(new Point(appRect.Left, appRect.Top), Point.Empty, size);
        }

        // CefSharp thinks our window dimensions are about two pixels too small, so clip out those edges.
        bounds.Y += 2;

        // Make sure we don't go past the edge of the window.
        bounds.Width = Math.Min(bounds.Width, appRect.Width - bounds.X);
        // Clamping keeps the crop inside the capture: with an 800-wide window and x of 10, a width
        // of 900 becomes 790.
        bounds.Height = Math.Min(bounds.Height, appRect.Height - bounds.Y);

        // Crop the screenshot down to the content area
        var image = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(image))
        {
          graphics.DrawImage(fullImage,
            new Rectangle(0, 0, bounds.Width, bounds.Height),
            bounds.X, bounds.Y, bounds.Width, bounds.Height,
            GraphicsUnit.Pixel
          );
        }
        // The full capture is only an intermediate and is released once cropped; the cropped image
        // goes to the caller inside the ScreenShot.
        fullImage.Dispose();

        callback(new ScreenShot(DateTime.Now, GameEnvironment.CurrentGameId, GameEnvironment.CurrentGameName, image));
      });
    }

    private static void GetContentRect(ManagedChromeBrowser browser, Action<Rectangle> callback)
    {
      IFrame mainFrame = browser.GetBrowser().MainFrame;
      // Scroll offsets are added so the coordinates are page-relative; the script expects an
      // element with id contentArea.
      string script = @"
        (function() {
          var content = document.getElementById('contentArea');
          var rect = content.getBoundingClientRect();
          rect = { x: rect.left + window.scrollX, y: rect.top + window.scrollY, width: rect.width, height: rect.height };
          return JSON.stringify(rect);
        })();
      ";
      // TaskScheduler.FromCurrentSynchronizationContext needs a synchronization context at call
      // time, so callers must be on a thread that has one, such as the UI thread.
      mainFrame.EvaluateScriptAsync(script).ContinueWith(t =>
      {
        // A faulted evaluation or an unsuccessful script produces no callback at all.
        if (!t.IsFaulted)
        {
          var response = t.Result;

          if (response.Success && response.Result != null)
          {
            var value = JsonConvert.DeserializeObject<IDictionary<string, double>>(response.Result as string);
            // The int casts truncate fractional coordinates toward zero.
            Rectangle rect = new Rectangle((int)value["x"], (int)value["y"], (int)value["width"], (int)value["height"]);
            // Update our UI on the main thread.
            browser.Invoke(new Action(() =>
            {
              callback(rect);
            }));
          }
        }
      }, TaskScheduler.FromCurrentSynchronizationContext());
    }
  }
}

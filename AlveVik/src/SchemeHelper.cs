using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlveVik.XControllers;
using Newtonsoft.Json;

namespace AlveVik
{
  public class SchemeHelper
  {
    // Add melvalix://gameid/{{GAME_ID}} to a url to link to a specific games
    // E.g. melvalix://gameid/100000003252738 launches Not Quite Right
    // NOTE: Escape colons!! They're interpreted as a http request
    public const string BaseScheme = RequestHelper.LaunchScheme;
    private const string GameSchemeString = "gameid";
    private const string LaunchLocalString = "launch_local";
    private const string WindowsStartupString = "windows_startup";

    public enum SchemeType
    {
      None,
      Game,
      LaunchLocal,
      WindowsStartup
    }

    public static SchemeType GetSchemeType(Uri uri)
    {
      if (uri == null)
      {
        return SchemeType.None;
      }

      switch (uri.Host)
      {
        case GameSchemeString:
          return SchemeType.Game;
        case LaunchLocalString:
          return SchemeType.LaunchLocal;
        case WindowsStartupString:
          return SchemeType.WindowsStartup;
        default:
          return SchemeType.None;
      }
    }

    public static string GetGameSchemeId(Uri uri)
    {
      if (GetSchemeType(uri) != SchemeType.Game)
      {
        return null;
      }

      var path = uri.AbsolutePath.Substring(1);
      var index = path.IndexOf('/');
      index = index == -1 ? path.Length : index;
      return path.Substring(0, index);
    }

    public static string GetFBSource(Uri uri)
    {
      string fbSource;
      UriHelper.GetUrlParamsFromQuery(uri.ToString()).TryGetValue("fbsource", out fbSource);
      return fbSource;
    }

    /// <summary>
    /// canvas_params is expected to hold URL-escaped JSON with string values. A missing key, a null
    /// URI or JSON that fails to parse all give null.
    /// </summary>
    public static IDictionary<string, string> GetCanvasParamsFromQuery(Uri uri)
    {
      if (uri == null) return null;

      if (!UriHelper.GetUrlParamsFromQuery(uri.ToString()).TryGetValue("canvas_params", out string escapedCanvasParams))
        return null;

      var canvasParams = Uri.UnescapeDataString(escapedCanvasParams);

      try
      {
        return JsonConvert.DeserializeObject<IDictionary<string, string>>(canvasParams);
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Returns a path only when all three checks pass in order: the link is launch_local with a
    /// non-empty path, the server reports CanUse, and the user clicks Yes. Every other case returns
    /// null. The returned path is LocalPath without its leading slash.
    /// </summary>
    public static async Task<string> GenLocalLaunchFile(Uri uri)
    {
      if (SchemeHelper.GetSchemeType(uri) != SchemeHelper.SchemeType.LaunchLocal || uri.LocalPath.Length <= 1)
      {
        return null;
      }

      var xController = new XGameroomCanUserUseLocalLaunchController();
      var xResponse = await xController.GenResponse();
      if (!xResponse.CanUse)
      {
        return null;
      }

      var path = uri.LocalPath.Substring(1);
      if (MessageBox.Show(
              string.Format("Are you sure you want to run file\n\"{0}\"?", path),
              "Confirm File Launch",
              MessageBoxButtons.YesNo) == DialogResult.Yes)
      {
        return path;
      }
      else
      {
        return null;
      }
    }
  }
}

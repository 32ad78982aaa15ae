// Stand-in for the program's web backend (the MAIN, APPS and Graph hosts named in RequestHelper and
// GraphRequest), which cannot be had here. A small HTTP server on 127.0.0.1 that answers each path the
// program calls with the fields the program reads, computed from what it was sent (shared/endpoints.md).
// It serves the files of its folder's files/ under /files/, and records every request it receives, one
// JSON line each, to requests.log in its folder.
//
//   mono bin/server/AlveVikServer.exe PORT [--blocked "message"] [--toast "text"]... [--update VERSION]
//       [--local-launch] [--log FILE] [--stdin]
//
// PORT 0 picks a free port. The first line printed is ALVEVIK_SERVER_URL=http://127.0.0.1:PORT.
// --blocked makes the version check answer "blocked" with that message; --toast queues a notification;
// --update offers that client version (the installer stand-in files/AlveVikSetup.exe) to the update check,
// which otherwise answers with the version it was sent (no update); --local-launch allows launch_local
// links (refused otherwise); --stdin ends the server when its standard input closes. A run can also change both while it runs:
// POST /_server/blocked (message=..., caption=...; no message = allowed) and
// POST /_server/toast (content_text=..., profile_pic=..., app_id=..., app_request_ids=...). A run can record
// a purchase for the Graph licence check with POST /_server/purchase (app_id=..., product_id=...,
// payment_action_type=... defaulting to charge); without one, a game has no purchases.

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace AlveVikServer
{
    internal static class Server
    {
        // The prefix the backend puts before the JSON of its async answers; the program strips it.
        private const string AsyncShield = "for (;;);";

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private static readonly object Sync = new object();

        private static string baseUrl;
        private static string filesFolder;
        private static string logPath;
        private static string blockedMessage;
        private static string blockedCaption;
        private static int lastId = 1000;
        private static string updateVersion;
        private static bool localLaunchAllowed;
        private static readonly Queue<Dictionary<string, string>> Toasts = new Queue<Dictionary<string, string>>();
        private static readonly Dictionary<string, List<Dictionary<string, string>>> PurchasesByApp = new Dictionary<string, List<Dictionary<string, string>>>();

        /// <summary>
        /// Path (a pattern for the whole path, without its trailing slash) to handler; the method is not
        /// looked at. Other paths answer 404.
        /// </summary>
        private static readonly List<KeyValuePair<Regex, Func<Call, Answer>>> Routes = new List<KeyValuePair<Regex, Func<Call, Answer>>>
        {
            Route("/gameroom/check_blocked_version", CheckBlockedVersion),
            Route("/gamesdesktoplogging\\.php", Received),
            Route("/games/desktop/notif-toast-data", NextToast),
            Route("/games/desktop/download-notif-toast-content", DownloadFinishedToast),
            Route("/games/desktop/app-update-available", UpdateAvailableToast),
            Route("/games/desktop/create_session", CreateSession),
            Route("/games/desktop/screenshot_upload", ScreenshotUpload),
            Route("/async/games/gametime", Received),
            Route("/async/games/desktop/(persona|gamedata|gamestatus)", Received),
            // Graph: /{id}/edge, with or without a version segment such as /v2.5.
            Route("(/v[0-9.]+)?/[^/]+/activities", call => Json(new { success = true })),
            Route("(/v[0-9.]+)?/[^/]+/bugs", call => Json(new { id = NextId() })),
            Route("(/v[0-9.]+)?/[^/]+/purchases", Purchases),
            Route("/canvas_frame/updates", call => LatestVersion(call, updateVersion, "/files/AlveVikSetup.exe")),
            Route("/arcade/update/fenix", call => LatestVersion(call, null, null)),
            Route("/async/games/desktop/can_user_use_local_launch", call => Async(new { can_use = localLaunchAllowed })),
            Route("/files/.+", ServeFile),
            // The link shim (l.php): redirects to its u parameter, as a crawl of a shimmed link finds it.
            Route("/l\\.php", call => new Answer(302, "text/plain", "") { Location = call.Query["u"] }),
            Route("/_server/blocked", SetBlocked),
            Route("/_server/toast", QueueToast),
            Route("/_server/purchase", RecordPurchase),
        };

        private static KeyValuePair<Regex, Func<Call, Answer>> Route(string pattern, Func<Call, Answer> handler)
        {
            return new KeyValuePair<Regex, Func<Call, Answer>>(new Regex("^" + pattern + "$"), handler);
        }

        public static int Main(string[] args)
        {
            if (args.Length == 0 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: AlveVikServer.exe PORT [--blocked MESSAGE] [--toast TEXT]... [--log FILE] [--stdin]");
                return 2;
            }
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            var folder = AppDomain.CurrentDomain.BaseDirectory;
            baseUrl = "http://127.0.0.1:" + port;
            filesFolder = Path.Combine(folder, "files");
            logPath = Path.Combine(folder, "requests.log");
            var exitOnStdinClose = false;
            for (var i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--blocked": blockedMessage = args[++i]; break;
                    case "--toast": Toasts.Enqueue(Toast(args[++i], null, null)); break;
                    case "--log": logPath = Path.GetFullPath(args[++i]); break;
                    case "--stdin": exitOnStdinClose = true; break;
                    case "--update": updateVersion = args[++i]; break;
                    case "--local-launch": localLaunchAllowed = true; break;
                }
            }
            File.WriteAllText(logPath, string.Empty);

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine("ALVEVIK_SERVER_URL=" + baseUrl);
            Console.Out.Flush();

            if (exitOnStdinClose)
            {
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null) { }
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }

            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var call = new Call(context.Request);
            Answer answer;
            try
            {
                var route = Routes.FirstOrDefault(r => r.Key.IsMatch(call.Path));
                answer = route.Value != null ? route.Value(call) : new Answer(404, "text/plain", "not found");
            }
            catch (Exception e)
            {
                answer = new Answer(500, "text/plain", e.ToString());
            }
            Record(call, answer.Status);

            var response = context.Response;
            response.StatusCode = answer.Status;
            response.ContentType = answer.ContentType;
            response.ContentLength64 = answer.Body.Length;
            if (answer.Location != null) response.RedirectLocation = answer.Location;
            if (call.Method != "HEAD")
            {
                response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
            }
            response.Close();
        }

        private static void Record(Call call, int status)
        {
            var line = new Dictionary<string, object>
            {
                { "time", DateTime.UtcNow.ToString("o") },
                { "method", call.Method },
                { "url", call.PathAndQuery },
                { "status", status },
            };
            if (call.Cookie != null) line["cookie"] = call.Cookie;
            if (call.Body != null) line["body"] = call.Body;
            if (call.Parts.Count > 0)
            {
                line["parts"] = call.Parts.Select(p => p.FileName == null
                    ? (object)new { name = p.Name, value = p.Text }
                    : new { name = p.Name, filename = p.FileName, type = p.Type, bytes = p.Data.Length }).ToList();
            }
            lock (Sync)
            {
                File.AppendAllText(logPath, JsonConvert.SerializeObject(line) + "\n");
            }
        }

        // ---- handlers ----

        private static Answer CheckBlockedVersion(Call call)
        {
            lock (Sync)
            {
                var caption = blockedMessage == null ? null : blockedCaption ?? "Version " + call.Query["version"];
                return Json(new Dictionary<string, string> { { "blocked_message", blockedMessage }, { "blocked_caption", caption } });
            }
        }

        // Posts whose answer the program does not read: what was sent is in the log.
        private static Answer Received(Call call)
        {
            return Json(new { });
        }

        // The next notification a run queued, or an empty object (no notification) when there is none.
        private static Answer NextToast(Call call)
        {
            lock (Sync)
            {
                return Async(Toasts.Count > 0 ? Toasts.Dequeue() : new Dictionary<string, string>());
            }
        }

        private static Answer DownloadFinishedToast(Call call)
        {
            var appId = call.Query["app_id"];
            return Async(Toast("App " + appId + " has finished downloading. Click to play.", null, appId));
        }

        private static Answer UpdateAvailableToast(Call call)
        {
            return Async(Toast("An update is available. Restart to install it.", null, null));
        }

        private static Answer CreateSession(Call call)
        {
            if (!call.Form.TryGetValue("app_id", out var appId) || appId.Length == 0)
            {
                return Async(new { error = "app_id missing" });
            }
            return Async(new { session = NextId(), app_id = appId });
        }

        // Keeps the uploaded image under files/uploads/<photo_id>.png, so a run can show it.
        private static Answer ScreenshotUpload(Call call)
        {
            var image = call.Parts.FirstOrDefault(p => p.Name == "image" && p.FileName != null && p.Data.Length > 0);
            if (image == null)
            {
                return Async(new { error = "image missing" });
            }
            var photoId = NextId();
            Directory.CreateDirectory(Path.Combine(filesFolder, "uploads"));
            File.WriteAllBytes(Path.Combine(filesFolder, "uploads", photoId + ".png"), image.Data);
            call.Form.TryGetValue("session_id", out var sessionId);
            return Async(new { photo_id = photoId, session_id = sessionId });
        }

        // The licence check stays in force: a game's purchases are only those a run recorded for it
        // (POST /_server/purchase), newest first; none otherwise.
        private static Answer Purchases(Call call)
        {
            var segments = call.Path.Split('/');
            var appId = segments[segments.Length - 2];
            lock (Sync)
            {
                PurchasesByApp.TryGetValue(appId, out var purchases);
                var list = purchases == null ? new List<Dictionary<string, string>>() : Enumerable.Reverse(purchases).ToList();
                return Json(new { data = list });
            }
        }

        private static Answer RecordPurchase(Call call)
        {
            if (!call.Form.TryGetValue("app_id", out var appId) || !call.Form.TryGetValue("product_id", out var productId))
            {
                return new Answer(400, "text/plain", "app_id and product_id needed");
            }
            if (!call.Form.TryGetValue("payment_action_type", out var actionType)) actionType = "charge";
            var purchase = new Dictionary<string, string>
            {
                { "product_id", productId },
                { "payment_action_type", actionType },
            };
            lock (Sync)
            {
                if (!PurchasesByApp.TryGetValue(appId, out var purchases))
                {
                    PurchasesByApp[appId] = purchases = new List<Dictionary<string, string>>();
                }
                purchases.Add(purchase);
                return Json(new { app_id = appId, purchases = purchases.Count });
            }
        }

        // The latest version and its package: the offered one, or else the version the client sent, which
        // the client takes as "no update" (no package named).
        private static Answer LatestVersion(Call call, string offeredVersion, string packagePath)
        {
            if (offeredVersion == null)
            {
                return Json(new Dictionary<string, string> { { "version", call.Query["version"] }, { "download_url", null } });
            }
            return Json(new Dictionary<string, string> { { "version", offeredVersion }, { "download_url", baseUrl + packagePath } });
        }

        private static Answer ServeFile(Call call)
        {
            var relative = Uri.UnescapeDataString(call.Path.Substring("/files/".Length));
            var full = Path.GetFullPath(Path.Combine(filesFolder, relative));
            if (!full.StartsWith(filesFolder + Path.DirectorySeparatorChar) || !File.Exists(full))
            {
                return new Answer(404, "text/plain", "not found");
            }
            var types = new Dictionary<string, string>
            {
                { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".zip", "application/zip" },
                { ".json", "application/json" }, { ".html", "text/html" }, { ".txt", "text/plain" },
            };
            types.TryGetValue(Path.GetExtension(full).ToLowerInvariant(), out var type);
            return new Answer(200, type ?? "application/octet-stream", File.ReadAllBytes(full));
        }

        private static Answer SetBlocked(Call call)
        {
            lock (Sync)
            {
                call.Form.TryGetValue("message", out blockedMessage);
                call.Form.TryGetValue("caption", out blockedCaption);
                if (string.IsNullOrEmpty(blockedMessage)) blockedMessage = null;
                return Json(new { blocked_message = blockedMessage, blocked_caption = blockedCaption });
            }
        }

        private static Answer QueueToast(Call call)
        {
            call.Form.TryGetValue("content_text", out var text);
            call.Form.TryGetValue("profile_pic", out var picture);
            call.Form.TryGetValue("app_id", out var appId);
            var toast = Toast(text, picture, appId);
            if (call.Form.TryGetValue("app_request_ids", out var requestIds)) toast["app_request_ids"] = requestIds;
            lock (Sync)
            {
                Toasts.Enqueue(toast);
                return Json(new { queued = Toasts.Count });
            }
        }

        // ---- helpers ----

        // A notification: the program shows it only when both content_text and profile_pic are there;
        // the picture defaults to files/picture.png of this server.
        private static Dictionary<string, string> Toast(string text, string picture, string appId)
        {
            var toast = new Dictionary<string, string>
            {
                { "content_text", text },
                { "profile_pic", string.IsNullOrEmpty(picture) ? baseUrl + "/files/picture.png" : picture },
            };
            if (!string.IsNullOrEmpty(appId)) toast["app_id"] = appId;
            return toast;
        }

        private static string NextId()
        {
            return Interlocked.Increment(ref lastId).ToString();
        }

        private static Answer Json(object value)
        {
            return new Answer(200, "application/json", JsonConvert.SerializeObject(value));
        }

        private static Answer Async(object value)
        {
            return new Answer(200, "application/x-javascript", AsyncShield + JsonConvert.SerializeObject(value));
        }

        private class Answer
        {
            public readonly int Status;
            public readonly string ContentType;
            public readonly byte[] Body;
            public string Location;

            public Answer(int status, string contentType, byte[] body)
            {
                Status = status;
                ContentType = contentType;
                Body = body;
            }

            public Answer(int status, string contentType, string body) : this(status, contentType + "; charset=utf-8", Encoding.UTF8.GetBytes(body))
            {
            }
        }

        /// <summary>
        /// One received request: form values come from a url-encoded body or from the text parts of a
        /// multipart body.
        /// </summary>
        private class Call
        {
            public readonly string Method;
            public readonly string Path;
            public readonly string PathAndQuery;
            public readonly NameValueCollection Query;
            public readonly string Cookie;
            public readonly string Body;
            public readonly Dictionary<string, string> Form = new Dictionary<string, string>();
            public readonly List<Part> Parts = new List<Part>();

            public Call(HttpListenerRequest request)
            {
                Method = request.HttpMethod;
                PathAndQuery = request.Url.PathAndQuery;
                Path = request.Url.AbsolutePath.Length > 1 ? request.Url.AbsolutePath.TrimEnd('/') : request.Url.AbsolutePath;
                Query = request.QueryString;
                Cookie = request.Headers["Cookie"];

                byte[] bytes;
                using (var buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
                if (bytes.Length == 0)
                {
                    return;
                }

                var contentType = request.ContentType ?? string.Empty;
                if (contentType.StartsWith("multipart/form-data"))
                {
                    ParseMultipart(bytes, contentType);
                }
                else if (contentType.StartsWith("image/") || contentType.StartsWith("application/octet-stream"))
                {
                    Body = "<" + bytes.Length + " bytes>";
                }
                else
                {
                    Body = Encoding.UTF8.GetString(bytes);
                    foreach (var pair in Body.Split('&'))
                    {
                        var at = pair.IndexOf('=');
                        if (at > 0) Form[Unescape(pair.Substring(0, at))] = Unescape(pair.Substring(at + 1));
                    }
                }
            }

            private static string Unescape(string value)
            {
                return Uri.UnescapeDataString(value.Replace('+', ' '));
            }

            // Latin-1 maps each byte to one char, so the parts' bytes come back unchanged.
            private void ParseMultipart(byte[] bytes, string contentType)
            {
                var boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
                foreach (var chunk in Latin1.GetString(bytes).Split(new[] { "--" + boundary }, StringSplitOptions.None))
                {
                    var split = chunk.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (split < 0)
                    {
                        continue;
                    }
                    var head = chunk.Substring(0, split);
                    var data = chunk.Substring(split + 4);
                    if (data.EndsWith("\r\n")) data = data.Substring(0, data.Length - 2);

                    var fileName = Regex.Match(head, "filename=\"([^\"]*)\"");
                    var part = new Part
                    {
                        Name = Regex.Match(head, "\\bname=\"([^\"]*)\"").Groups[1].Value,
                        FileName = fileName.Success ? fileName.Groups[1].Value : null,
                        Type = Regex.Match(head, "Content-Type:\\s*(\\S+)", RegexOptions.IgnoreCase).Groups[1].Value,
                        Data = Latin1.GetBytes(data),
                    };
                    if (part.FileName == null)
                    {
                        part.Text = Encoding.UTF8.GetString(part.Data);
                        Form[part.Name] = part.Text;
                    }
                    Parts.Add(part);
                }
            }
        }

        private class Part
        {
            public string Name;
            public string FileName;
            public string Type;
            public string Text;
            public byte[] Data;
        }
    }
}

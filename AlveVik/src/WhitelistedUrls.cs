/*
 * Keeps URL access rules in a trie walked by scheme, then host labels left to right, then path
 * segments, and answers whether a main-frame URL may load in the app. The constructor registers
 * synonym groups and adds accepted and rejected rules. It also records each rule in a list, so
 * ProcessUrlsForSite or ProcessUrlsForSandbox can replay them through a RequestHelper transform. A
 * lookup follows the same path as insertion and succeeds when it ends on an Accept node or runs
 * off the trie in the path part right below one, so an accepted URL covers its subpaths. A Reject
 * node stops descent and passes its alternate action back to the caller.
 */
namespace AlveVik
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Forms;

    public class WhitelistedUrls : SingletonBase<WhitelistedUrls>
    {
        /// <summary>
        /// Has no component of its own; its children are scheme nodes.
        /// </summary>
        private readonly Node root;
        /// <summary>
        /// Every whitelist string added, in order, so the transform passes can replay them.
        /// </summary>
        private readonly List<string> whitelistedUrls;
        private readonly List<Node.BlacklistUrlState> blacklistedUrlStates;

        public WhitelistedUrls()
        {
            // Synonyms are registered before any rule is added because AddEdge keys edges by the
            // group representative; http and https URLs, and www and web host labels, then share
            // one branch.
            Node.SetSynonymousSchemes("http", "https");
            Node.SetSynonymousHosts("www", "web");
            root = new Node(Node.UriComponent.None);
            whitelistedUrls = new List<string>();
            blacklistedUrlStates = new List<Node.BlacklistUrlState>();

            // Additional scopes white listed.
            WhitelistUrl("https://www.facebook.com/apps");
            WhitelistUrl("https://www.facebook.com/games");
            WhitelistUrl("https://www.facebook.com/gameroom");
            WhitelistUrl("https://www.facebook.com/gameroom/home");
            WhitelistUrl("https://www.facebook.com/appcenter");
            WhitelistUrl("https://apps.facebook.com");

            // White lists the login pages.
            WhitelistUrl("https://www.facebook.com/login.php");
            WhitelistUrl("https://www.facebook.com/notme.php");
            WhitelistUrl("https://www.facebook.com/login");
            WhitelistUrl("https://www.facebook.com/l.php");
            WhitelistUrl("https://www.facebook.com/checkpoint");
            WhitelistUrl("https://www.facebook.com/logout.php");

            // White lists Auth pages for games.
            WhitelistUrl("https://www.facebook.com/v2.1/dialog/oauth");
            WhitelistUrl("https://graph.facebook.com/v2.0/oauth");
            WhitelistUrl("https://www.facebook.com/dialog/oauth");
            WhitelistUrl("https://www.facebook.com/v2.2/dialog/oauth");
            WhitelistUrl("https://www.facebook.com/v2.3/dialog/oauth");
            WhitelistUrl("https://www.facebook.com/v2.0/dialog/oauth");
            WhitelistUrl("https://www.facebook.com/v2.4/dialog/oauth");
            WhitelistUrl("https://graph.facebook.com/oauth/authorize");

            // White lists Flash detection page.
            WhitelistUrl("https://www.facebook.com/canvas_frame/detect_flash");

            // Other certain pages we want to navigate through for various reasons.
            WhitelistUrl("https://www.facebook.com/login/gamesdesktopapp");
            WhitelistUrl("https://login.partnergame.example/login.php");

            // Sandbox copies are appended to whitelistedUrls before the tier pass runs, so with
            // both values set the tier transform is applied to original and sandboxed entries
            // alike. Only the whitelist is transformed here.
            if (EnvironmentHelper.IsDebug)
            {
                WhitelistUrl("chrome-devtools://devtools/inspector.html");
                if (!string.IsNullOrEmpty(RequestHelper.Sandbox))
                {
                    WhitelistUrlsForSandbox();
                }

                if (!string.IsNullOrEmpty(RequestHelper.Tier))
                {
                    WhitelistUrlsForSite();
                }
            }

            // A file URI has an empty host, so its walk goes from the file scheme straight to the
            // path; LocalPath keeps Windows backslashes, so the whole local path becomes a single
            // path edge.
            WhitelistUrl(Path.GetDirectoryName(Application.ExecutablePath) + "\\loaderror.html");
            
            // Blacklisting carves exceptions out of accepted prefixes: /apps is accepted, but
            // /apps/feed and anything under it is rejected.
            BlacklistUrl("https://www.facebook.com/apps/feed");
            BlacklistUrl("https://apps.facebook.com/help");
            BlacklistUrl("https://apps.facebook.com/groups");
            BlacklistUrl("https://apps.facebook.com/messages/",
                Node.AlternateActionType.LaunchDefaultBrowser, "https://www.facebook.com/messages/");
        }

        /// <summary>
        /// Replays both stored lists through the transform; the new rules are added alongside the
        /// existing ones and replace none of them.
        /// </summary>
        public void ProcessUrlsForSite()
        {
            WhitelistTransformedUrls(RequestHelper.AddTier);
            BlacklistTransformedUrls(RequestHelper.AddTier);
        }

        public void ProcessUrlsForSandbox()
        {
            WhitelistTransformedUrls(RequestHelper.AddSandbox);
            BlacklistTransformedUrls(RequestHelper.AddSandbox);
        }

        private void WhitelistUrlsForSite()
        {
            WhitelistTransformedUrls(RequestHelper.AddTier);
        }

        private void WhitelistUrlsForSandbox()
        {
            WhitelistTransformedUrls(RequestHelper.AddSandbox);
        }

        private void WhitelistTransformedUrls(TransformUrl transform)
        {
            // Count is read once so entries appended by this loop are not transformed again in the
            // same pass.
            var count = whitelistedUrls.Count;
            for (var i = 0; i < count; ++i)
            {
                WhitelistUrl(transform(whitelistedUrls[i]));
            }
        }

        private void BlacklistTransformedUrls(TransformUrl transform)
        {
            var count = blacklistedUrlStates.Count;
            for (var i = 0; i < count; ++i)
            {
                var urlState = blacklistedUrlStates[i];
                // Only the rule URL is transformed; the alternate URL is reused as stored.
                BlacklistUrl(transform(urlState.Url), urlState.AlternateActionType, urlState.AlternateUrl);
            }
        }

        /// <summary>
        /// Recorded in the list even when the end node is already Reject, in which case SetState
        /// ignores the Accept.
        /// </summary>
        public void WhitelistUrl(string url)
        {
            AddUrl(url, Node.StateType.Accept);
            whitelistedUrls.Add(url);
        }

        public void BlacklistUrl(string url, Node.AlternateActionType alternateActionType = Node.AlternateActionType.None, string alternateUrl = "")
        {
            AddUrl(url, Node.StateType.Reject, alternateActionType, alternateUrl);

            var state = new Node.BlacklistUrlState()
            {
                Url = url,
                AlternateActionType = alternateActionType,
                AlternateUrl = alternateUrl
            };
            blacklistedUrlStates.Add(state);
        }

        /// <summary>
        /// Throws UriFormatException for a string that isn't an absolute URI. Empty host labels and
        /// path segments are dropped, so trailing or doubled slashes make no difference: /messages/
        /// and /messages end on the same node.
        /// </summary>
        private void AddUrl(string url, Node.StateType stateType, Node.AlternateActionType alternateActionType = Node.AlternateActionType.None, string alternateUrl = "")
        {
            var uri = new Uri(url);
            var scheme = uri.Scheme;
            var hosts = uri.Host.Split('.').Where(host => host.Length > 0).ToArray();
            var paths = uri.LocalPath.Trim('/').Split('/').Where(path => path.Length > 0).ToArray();

            var current = root;
            current = current.AddEdge(scheme, Node.UriComponent.Scheme);
            current = hosts.Aggregate(current, (node, host) => node.AddEdge(host, Node.UriComponent.Host));
            current = paths.Aggregate(current, (node, path) => node.AddEdge(path, Node.UriComponent.Path));
            current.SetState(stateType);
            // An alternate is kept only when both its type and its URL are given.
            if (alternateActionType != Node.AlternateActionType.None && alternateUrl.Length > 0)
            {
                current.SetAlternateAction(alternateActionType, alternateUrl);
            }
        }

        public bool IsWhitelistedUrl(string url)
        {
            var alternateActionType = Node.AlternateActionType.None;
            var alternateUrl = "";
            return IsWhitelistedUrl(url, ref alternateActionType, ref alternateUrl);
        }

        /// <summary>
        /// A URL that does not parse as absolute returns false and leaves the ref values untouched.
        /// The three walks short-circuit, so a scheme miss stops before the host is examined.
        /// </summary>
        public bool IsWhitelistedUrl(string url, ref Node.AlternateActionType alternateActionType, ref string alternateUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }

            var scheme = uri.Scheme;
            var host = uri.Host.Split('.').Where(node => node.Length > 0).ToArray();
            var path = uri.LocalPath.Trim('/').Split('/').Where(node => node.Length > 0).ToArray();
            
            var curNode = root;
            return
                Traverse(ref curNode, Node.UriComponent.Scheme, false, ref alternateActionType, ref alternateUrl, scheme) &&
                Traverse(ref curNode, Node.UriComponent.Host, false, ref alternateActionType, ref alternateUrl, host) &&
                Traverse(ref curNode, Node.UriComponent.Path, true, ref alternateActionType, ref alternateUrl, path);
        }

        /// <summary>
        /// Walks one component's segments from curNode and leaves curNode at the last node reached.
        /// A missing edge is fatal in the scheme and host walks, but in the path walk it succeeds
        /// when the last matched node is Accept, so an accepted /apps rule admits /apps/x/y. With
        /// final set, as only the path walk does, the end node must itself be Accept, so a URL
        /// ending on an intermediate node such as /v2.1 is refused.
        /// </summary>
        private static bool Traverse(
            ref Node curNode, Node.UriComponent uriComponent, bool final,
            ref Node.AlternateActionType alternateActionType, ref string alternateUrl,
            params string[] nodes)
        {
            foreach (var node in nodes)
            {
                var previousNode = curNode;
                curNode = curNode.GetEdge(node, uriComponent);
                if (curNode == null)
                {
                    return uriComponent == Node.UriComponent.Path &&
                           previousNode.GetState() == Node.StateType.Accept;
                }

                // Once a Reject node is reached the result is always false, since GetEdge refuses
                // to leave it and the final check needs Accept; the alternate recorded here is
                // what the caller receives.
                if (curNode.GetState() == Node.StateType.Reject)
                {
                    alternateActionType = curNode.GetAlternateActionType();
                    alternateUrl = curNode.GetAlternateUrl();
                }
            }

            return !final || curNode.GetState() == Node.StateType.Accept;
        }

        /// <summary>
        /// One trie node: edges are keyed by synonym representative, and each child records whether
        /// it is a scheme, host or path step.
        /// </summary>
        public class Node
        {
            /// <summary>
            /// Static, so it is shared by every node and every WhitelistedUrls instance, with one
            /// synonym structure per component kind.
            /// </summary>
            private static readonly Dictionary<UriComponent, DisjointSet<string>> SynonymousComponents =
                new Dictionary<UriComponent, DisjointSet<string>>();

            private readonly Dictionary<string, Node> edges; 
            private StateType stateType;
            private readonly UriComponent uriComponent;
            private AlternateActionType alternateActionType;
            private string alternateUrl;

            public Node(UriComponent uriComponent)
            {
                edges = new Dictionary<string, Node>();
                this.uriComponent = uriComponent;
                stateType = StateType.None;
                alternateActionType = AlternateActionType.None;
                alternateUrl = "";
            }

            /// <summary>
            /// Creates the child on first use and returns the existing one afterwards, so rules
            /// with a common prefix share nodes.
            /// </summary>
            public Node AddEdge(string v, UriComponent uriComponent)
            {
                v = GetSynonymousParent(uriComponent, v);
                if (!edges.ContainsKey(v))
                {
                    edges[v] = new Node(uriComponent);
                }
                return edges[v];
            }

            public Node GetEdge(string v, UriComponent uriComponent)
            {
                v = GetSynonymousParent(uriComponent, v);
                // Avoid traversing nodes from rejected pages.
                if (stateType != StateType.Reject && edges.ContainsKey(v))
                { 
                    // A key present under another component kind counts as missing, so a host
                    // label such as apps in x.com.apps cannot jump into a path node named apps.
                    return edges[v].GetUriComponent() == uriComponent ? edges[v] : null;
                }
                return null;
            }

            public StateType GetState()
            {
                return stateType;
            }

            /// <summary>
            /// Reject is sticky: later Accept or None calls have no effect, so a blacklisted URL
            /// stays rejected whichever order the two rules were added in.
            /// </summary>
            public void SetState(StateType stateType)
            {
                if (this.stateType != StateType.Reject)
                {
                    this.stateType = stateType;
                }
            }

            public UriComponent GetUriComponent()
            {
                return uriComponent;
            }

            public AlternateActionType GetAlternateActionType()
            {
                return alternateActionType;
            }

            public string GetAlternateUrl()
            {
                return alternateUrl;
            }

            public void SetAlternateAction(AlternateActionType alternateActionType, string alternateUrl)
            {
                this.alternateActionType = alternateActionType;
                this.alternateUrl = alternateUrl;
            }

            public static void SetSynonymousSchemes(params string[] schemes)
            {
                SetSynonymousComponent(UriComponent.Scheme, schemes);
            }

            public static void SetSynonymousHosts(params string[] hosts)
            {
                SetSynonymousComponent(UriComponent.Host, hosts);
            }

            [SuppressMessage("ReSharper", "ForCanBeConvertedToForeach")]
            private static void SetSynonymousComponent(UriComponent uriComponent, params string[] components)
            {
                DisjointSet<string> synonyms;
                if (!SynonymousComponents.TryGetValue(uriComponent, out synonyms))
                {
                    synonyms = new DisjointSet<string>();
                    SynonymousComponents[uriComponent] = synonyms;
                }

                // Consecutive pairs are unioned, so ("a", "b", "c") joins a with b and b with c,
                // putting all three in one group; a single component makes no union.
                for (var i = 0; i < components.Length; i++)
                {
                    if (i + 1 < components.Length)
                    {
                        synonyms.Union(components[i], components[i+1]);
                    }
                }
            }

            private string GetSynonymousParent(UriComponent uriComponent, string component)
            {
                // Called with one component only to make sure a synonym structure exists for this
                // kind; path segments have no registered synonyms and would otherwise hit a
                // missing dictionary key.
                SetSynonymousComponent(uriComponent, component);
                return SynonymousComponents[uriComponent].GetParent(component);
            }

            /// <summary>
            /// Holds a blacklist rule's arguments so BlacklistTransformedUrls can re-add it with
            /// its alternate.
            /// </summary>
            public struct BlacklistUrlState
            {
                public string Url;
                public AlternateActionType AlternateActionType;
                public string AlternateUrl;
            }

            /// <summary>
            /// None marks intermediate nodes created on the way to a rule; only Accept end nodes
            /// let a lookup succeed.
            /// </summary>
            public enum StateType
            {
                None,
                Accept,
                Reject,
            }

            public enum UriComponent
            {
                None,
                Scheme,
                Host,
                Path
            }

            public enum AlternateActionType
            {
                None,
                LaunchDefaultBrowser,
                LoadInApp
            }
        }

        /// <summary>
        /// Shape of the RequestHelper rewrites, such as AddTier and AddSandbox, applied when rules
        /// are replayed.
        /// </summary>
        private delegate string TransformUrl(string url);
    }
}

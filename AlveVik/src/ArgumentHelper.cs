/*
 * Reads the command line, stored once by Initialize, as debug switches, flag values and a launch
 * URI. Each query scans the stored list again, and a flag's value is the argument right after it.
 * Initialize must run before any query except GetReferenceIdArgument, which returns empty when it
 * has not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveVik
{
    public static class ArgumentHelper
    {
        /// <summary>
        /// All four must be present, each with a value, for GetAutoLoginArgumentValues to return
        /// anything.
        /// </summary>
        private static readonly ISet<string> AutoLoginArguments = new HashSet<string>() { "/id", "/n", "/h", "/r" };
        private static List<string> arguments;

        public static void Initialize(string[] commandLineArgs)
        {
            arguments = commandLineArgs == null ? new List<string>() : new List<string>(commandLineArgs);
        }

        public static bool ShouldDebugLog()
        {
            return arguments.Contains("/debuglog");
        }

        public static bool ShouldDebugFlash()
        {
            return arguments.Contains("/debugflash");
        }

        public static string GetGameIdArgument()
        {
            // Returns the value after the first "/gameid" that has one; a trailing "/gameid"
            // yields an empty string.
            for (var i = 0; i < arguments.Count; ++i)
            {
                if (arguments[i] != "/gameid")
                {
                    continue;
                }

                if (i + 1 < arguments.Count)
                {
                    return arguments[i + 1];
                }
            }

            return string.Empty;
        }

        public static string GetReferenceIdArgument()
        {
            if (arguments == null)
            {
                return string.Empty;
            }

            for (var i = 0; i < arguments.Count; ++i)
            {
                if (arguments[i] != "/r")
                {
                    continue;
                }

                if (i + 1 < arguments.Count)
                {
                    return arguments[i + 1];
                }
            }

            return string.Empty;
        }

        public static IDictionary<string, string> GetAutoLoginArgumentValues()
        {
            var loginArgs = new Dictionary<string, string>();

            // The loop stops one short of the end, so the last argument is only ever read as a
            // value. Example: "/id 5 /n bob /h x /r 7" gives four entries and is returned. In "/h
            // /r 7", "/h" is skipped because its value starts with "/", leaving three entries, so
            // the result is null. A repeated flag with a value makes Add throw.
            for (var i = 0; i < arguments.Count - 1; ++i)
            {
                if (AutoLoginArguments.Contains(arguments[i]) && !arguments[i + 1].StartsWith("/"))
                {
                    loginArgs.Add(arguments[i], arguments[i + 1]);
                }
            }

            return loginArgs.Count != AutoLoginArguments.Count ? null : loginArgs;
        }

        public static Uri GetLaunchScheme()
        {
            foreach (var arg in arguments)
            {
                // Only the first argument with this prefix that also parses as an absolute URI is
                // returned.
                if (arg.StartsWith("melvalix://") && Uri.TryCreate(arg, UriKind.Absolute, out Uri scheme))
                {
                    return scheme;
                }
            }

            return null;
        }

        public static bool IsWindowsStartup()
        {
            return SchemeHelper.GetSchemeType(GetLaunchScheme()) == SchemeHelper.SchemeType.WindowsStartup;
        }
    }
}

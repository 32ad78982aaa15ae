/*
 * Checks a game's configured dependencies and runs installers for the missing ones, one at a time.
 * Start keeps only dependencies whose type is in the known table and whose check reports them
 * absent, queues them, and launches the first installer. Each installer's Exited event re-checks
 * that dependency and then starts the next one, so the chain advances on process exit rather than
 * in a loop. A run ends with OnDependenciesInstalled. It ends with OnDependenciesFailed if an
 * installer throws or exits non-zero, or if the dependency is still not detected afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace AlveVik
{
    public class DependencyInstaller
    {
        public EventHandler<EventArgs> OnDependenciesInstalling;
        public EventHandler<EventArgs> OnDependenciesInstalled;
        public EventHandler<EventArgs> OnDependenciesFailed;

        private readonly GameConfiguration config;
        private readonly string rootPath;

        private Queue<GameConfiguration.Dependency> missingDependencies;
        private GameConfiguration.Dependency installingDependency;

        private class KnownDependency
        {
            /// <summary>
            /// IsInstalled is run again after the installer exits, to confirm the install worked.
            /// </summary>
            public Func<GameConfiguration.Dependency, bool> IsInstalled;
            public Action<GameConfiguration.Dependency> DoInstall;
        }

        /// <summary>
        /// Maps a dependency's Type string to its check and its installer; types not listed here
        /// are skipped.
        /// </summary>
        private readonly Dictionary<string, KnownDependency> knownDependencies;

        /// <summary>
        /// Holds only the currently running installer, which OnInstallerExit releases.
        /// </summary>
        private Process installerProcess;

        public DependencyInstaller(GameConfiguration config, string rootPath)
        {
            this.config = config;
            this.rootPath = rootPath;

            this.knownDependencies = new Dictionary<string, KnownDependency>()
            {
                { "directx", new KnownDependency() { IsInstalled = IsDirectXVersionInstalled, DoInstall = InstallDirectX } },
                { "msvc", new KnownDependency() { IsInstalled = IsMsvcInstalled, DoInstall = InstallMsvc } },
            };
        }

        private string GetInstallerDir()
        {
            return Path.Combine(rootPath, "Gameroom");
        }

        public void Start()
        {
            // With no configuration there is nothing to check, so the run is reported as
            // installed.
            if (config == null)
            {
                OnComplete();
                return;
            }

            try
            {
                var hasDependenciesToInstall = DetermineDependenciesToInstall();

                // if we have no work to do we can just exit out
                if (!hasDependenciesToInstall)
                {
                    OnComplete();
                    return;
                }

                OnDependenciesInstalling?.Invoke(this, new EventArgs());

                // Exceptions from the first installer, such as a missing installer file, are
                // reported as failure by the catch below.
                StartInstallingNextDependency();
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e, true, false);
                OnDependenciesFailed?.Invoke(this, new EventArgs());
            }
        }

        private void OnComplete()
        {
            OnDependenciesInstalled?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Updates missingDependencies with dependencies we should install
        /// </summary>
        /// <returns>True if missingDependencies is non-empty</returns>
        private bool DetermineDependenciesToInstall()
        {
            missingDependencies = new Queue<GameConfiguration.Dependency>();

            // Each entry is checked on its own, so two entries of the same type can both be
            // queued.
            foreach (var dependency in config.Dependencies)
            {
                if (knownDependencies.TryGetValue(dependency.Type, out var knownDependency))
                {
                    if (!knownDependency.IsInstalled(dependency))
                    {
                        missingDependencies.Enqueue(dependency);
                    }
                }
            }

            return missingDependencies.Any();
        }

        private void StartInstallingNextDependency()
        {
            if (!missingDependencies.Any())
            {
                OnComplete();
                return;
            }

            installingDependency = missingDependencies.Dequeue();
            // An installer throws at once if its file is missing; otherwise it returns as soon as
            // the process starts, and the result arrives through Exited.
            knownDependencies[installingDependency.Type].DoInstall(installingDependency);
        }

        private void OnInstallerExit(object sender, EventArgs args)
        {
            var knownDependency = knownDependencies[installingDependency.Type];
            // Read before Dispose, after which the exit code can no longer be read.
            var exitCode = this.installerProcess.ExitCode;

            // Released before the next installer starts, which takes this field.
            this.installerProcess.Exited -= OnInstallerExit;
            this.installerProcess.Dispose();
            this.installerProcess = null;

            // Both a zero exit code and a fresh detection are required. For MSVC the detection
            // passes because OnMsvcInstallerExit has just deleted the installer file.
            if (exitCode == 0 && knownDependency.IsInstalled(installingDependency))
            {
                try
                {
                    StartInstallingNextDependency();
                }
                catch (Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e, true, false);
                    OnDependenciesFailed?.Invoke(this, new EventArgs());
                }
            }
            else
            {
                OnDependenciesFailed?.Invoke(this, new EventArgs());
            }
        }

        private bool IsDirectXVersionInstalled(GameConfiguration.Dependency dependencyConfig)
        {
            // defaults used if no version is specified in config
            var expectedVersionMajor = 9;
            var expectedVersionMinor = 0;

            var expectedVersion = dependencyConfig.Version;
            if (!expectedVersion.Equals(string.Empty))
            {
                var regex = new Regex(@"(?<major>\d+)\.(?<minor>\d+)");
                var regexMatches = regex.Matches(expectedVersion);
                if (regexMatches.Count == 1)
                {
                    var groups = regexMatches[0].Groups;
                    expectedVersionMajor = int.Parse(groups["major"].Value);
                    expectedVersionMinor = int.Parse(groups["minor"].Value);
                }
            }

            var keyname = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\DirectX";
            var valuename = "InstalledVersion";
            // A missing or non-binary value comes back as null, which counts as not installed.
            var registryData = Registry.GetValue(keyname, valuename, null) as byte[];

            if (registryData == null)
            {
                return false;
            }

            int actualVersionMajor;
            int actualVersionMinor;

            if (BitConverter.IsLittleEndian)
            {
                // Both branches read the first four stored bytes as a big-endian major number and
                // the next four as a big-endian minor number. Reversing the array lets
                // little-endian reads do the same from offsets 4 and 0.
                Array.Reverse(registryData);
                actualVersionMajor = BitConverter.ToInt32(registryData, 4);
                actualVersionMinor = BitConverter.ToInt32(registryData, 0);
            }
            else
            {
                actualVersionMajor = BitConverter.ToInt32(registryData, 0);
                actualVersionMinor = BitConverter.ToInt32(registryData, 4);
            }

            // Example: expecting 9.0 with 9.0 installed moves on to the XInput check, 8.1
            // installed fails, and 10.0 returns true without the extra check.
            if (expectedVersionMajor > actualVersionMajor
            || (expectedVersionMajor == actualVersionMajor && expectedVersionMinor > actualVersionMinor))
            {
                return false;
            }

            if (actualVersionMajor == 9)
            {
                // For major version 9, the XInput 1.3 library must also be loadable.
                return IsXInput3Installed();
            }

            return true;
        }

        [DllImport("xinput1_3.dll")]
        public static extern void XInput3Reserved();

        private static bool IsXInput3Installed()
        {
            // We do a pinvoke to test the xinput dll directly.
            try
            {
                // A missing library throws DllNotFoundException. A present library without this
                // export throws EntryPointNotFoundException, which still counts as installed.
                XInput3Reserved();
            }
            catch (DllNotFoundException)
            {
                return false;
            }
#pragma warning disable
            catch (EntryPointNotFoundException)
#pragma warning restore
            {
                // We don't care about the entry point not found.
            }

            return true;
        }

        private void InstallDirectX(GameConfiguration.Dependency dependencyConfig)
        {
            var installerPath = Path.Combine(GetInstallerDir(), dependencyConfig.RelativePath);
            var installerFilename = Path.GetFileName(installerPath);
            if (!File.Exists(installerPath))
            {
                // The exception propagates to Start or OnInstallerExit, which report it as
                // failure.
                throw new Exception($"DirectX installer {installerFilename} not found in package");
            }

            // EnableRaisingEvents must be set for Exited to fire and continue the chain.
            this.installerProcess = new Process()
            {
                StartInfo = {
                    FileName = installerPath,
                    WorkingDirectory = GetInstallerDir(),
                    Arguments = dependencyConfig.CommandArgString,
                    UseShellExecute = true,
                },
                EnableRaisingEvents = true,
            };

            this.installerProcess.Exited += OnInstallerExit;
            this.installerProcess.Start();
        }

        /// <summary>
        /// The presence of the installer file marks MSVC as missing. OnMsvcInstallerExit deletes
        /// the file after a successful run, and that flips this check to installed.
        /// </summary>
        private bool IsMsvcInstalled(GameConfiguration.Dependency dependencyConfig)
        {
            // keep installer in package folder if missing
            return !File.Exists(Path.Combine(GetInstallerDir(), dependencyConfig.RelativePath));
        }

        private void InstallMsvc(GameConfiguration.Dependency dependencyConfig)
        {
            var installerPath = Path.Combine(GetInstallerDir(), dependencyConfig.RelativePath);
            if (!File.Exists(installerPath))
            {
                throw new Exception($"MSVC installer {dependencyConfig.Command} not found in package");
            }

            // Append args so that it's automated
            dependencyConfig.AddCommandArg("/quiet");
            // These are added to the shared config object, so the CommandArgString read below
            // includes them.
            dependencyConfig.AddCommandArg("/norestart");

            this.installerProcess = new Process()
            {
                StartInfo = {
                    FileName = installerPath,
                    WorkingDirectory = GetInstallerDir(),
                    Arguments = dependencyConfig.CommandArgString,
                    UseShellExecute = true,
                },
                EnableRaisingEvents = true,
            };

            this.installerProcess.Exited += OnMsvcInstallerExit;
            this.installerProcess.Start();
        }

        private void OnMsvcInstallerExit(object sender, EventArgs args)
        {
            if (this.installerProcess.ExitCode == 0)
            {
                // Deleted only on success, so a failed install leaves the file, and with it the
                // dependency counts as missing.
                File.Delete(this.installerProcess.StartInfo.FileName);
            }

            // Then follows the common path, which releases the process, re-checks the dependency
            // and moves on to the next one.
            OnInstallerExit(sender, args);
        }
    }
}

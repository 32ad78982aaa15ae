/*
 * Locates a 32-bit plugin DLL to load and records its path and version in the static FenixPath and
 * FenixVersion fields. CheckIfFenixIsPackaged tries sources in a fixed order. First comes a system
 * debug Flash folder when the debug flag is set. Next is the newest signed fenix DLL in the
 * plugins folder beside the executable. Last are Chrome's PepperFlash folders under local app data
 * and both Program Files roots. A pepflashplayer DLL is accepted only if its PE header names an
 * i386 machine, and only the plugins-folder path sets IsFenixPackaged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AlveVik
{
  internal class FenixFinder
  {
    public const string FenixDllPrefix = "fenix";
    /// <summary>
    /// Set to true only by the plugins-folder branch; nothing here resets it.
    /// </summary>
    public static bool IsFenixPackaged = false;
    public static string FenixPath;
    public static Version FenixVersion;

    public static string ExecutableDirectory => Path.GetDirectoryName(Application.ExecutablePath);
    private static string PluginsDirectory => Path.Combine(ExecutableDirectory, "plugins");

    public static bool CheckIfFenixIsPackaged(bool considerPackagedFenix)
    {
      // A debug hit returns true without touching IsFenixPackaged.
      if (EnvironmentHelper.IsDebugFlash && CheckDebugFlash())
      {
        return true;
      }

      // When considerPackagedFenix is false, downloaded plugins are ignored even if present.
      if (considerPackagedFenix && FindLatestFenixVersionDownloaded())
      {
        IsFenixPackaged = true;
        return true;
      }

      string chromeDirectory = @"Google\Chrome";
      // Search order matters: the first root holding a usable DLL wins, starting with the per-user
      // location.
      List<string> programFiles = new List<string>
      {
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      };

      string pepperFlash = null;
      foreach (string location in programFiles)
      {
        string path = Path.Combine(location, chromeDirectory);
        if (!Directory.Exists(path))
        {
          continue;
        }

        pepperFlash = FindPepperFlash(path);
        if (pepperFlash != null)
        {
          break;
        }
      }
      if (pepperFlash != null)
      {
        // Found a version of flash we can use.
        FenixPath = pepperFlash;
        FenixVersion = GetVersionOfFile(pepperFlash);
        return true;
      }

      return false;
    }

    public static string GetExpectedFenixPath(string version)
    {
      // The version text is appended verbatim, so "5" yields plugins\fenix5.dll under the
      // executable directory.
      return Path.Combine(PluginsDirectory, $"{FenixDllPrefix}{version}.dll");
    }

    private static string FindPepperFlash(string startDirectory)
    {
      string[] versionDirs = Directory.GetDirectories(startDirectory);
      // Directories are tried in reverse of the order GetDirectories returns, not by parsed
      // version number.
      foreach (var versionDir in versionDirs.Reverse())
      {
        string pepperFlash = Path.Combine(versionDir, "PepperFlash");
        string pepper = FindPepperFlashInDirectory(pepperFlash);
        if (pepper != null)
        {
          return pepper;
        }

        // The nested search runs only if the PepperFlash folder exists but held no usable DLL
        // directly.
        if (!Directory.Exists(pepperFlash))
        {
          continue;
        }

        // Sometimes the flash player is nested one more directory deep. Check those directories as well.
        string[] subDirs = Directory.GetDirectories(pepperFlash);
        if (subDirs.Length == 0)
        {
          continue;
        }

        foreach (var subDir in subDirs)
        {
          pepper = FindPepperFlashInDirectory(subDir);
          if (pepper != null)
          {
            return pepper;
          }
        }
      }
      return null;
    }

    private static bool CheckDebugFlash()
    {
      var debugFlashPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Macromed\\Flash");
      string pepperFlash = FindPepperFlashInDirectory(debugFlashPath);
      if (pepperFlash == null)
      {
        return false;
      }

      FenixPath = pepperFlash;
      FenixVersion = GetVersionOfFile(pepperFlash);

      return true;
    }

    private static string FindPepperFlashInDirectory(string directory)
    {
      if (!Directory.Exists(directory))
      {
        return null;
      }

      string[] files = Directory.GetFiles(directory, "pepflashplayer*.dll");
      if (files.Length > 0)
      {
        // With several matches only the first listed file is checked, so a 64-bit or unreadable
        // first match rejects the whole folder.
        var file = files.First();
        try
        {
          // Since we rebooted natively, we don't need the 64-bit Flash anymore (it was only required to get our parent
          // process to launch at Admin.)
          if (!IsDll32Bit(file))
          {
            return null;
          }
          return file;
        }
        catch
        {
          // Just don't return the file if its header couldn't be read.
        }
      }
      return null;
    }

    private static bool FindLatestFenixVersionDownloaded()
    {
      List<string> downloadedFenixVersionPaths = GetFenixFilesInPluginsDirectory();
      if (downloadedFenixVersionPaths == null)
      {
        return false;
      }

      // Ascending sort by file version, so Last() is the newest; files without a parseable version
      // sort below versioned ones and compare equal to each other.
      downloadedFenixVersionPaths.Sort((string a, string b) => {
        Version left = GetVersionOfFile(a);
        Version right = GetVersionOfFile(b);

        if (left == null || right == null)
        {
          return (left == null ? 0 : 1) - (right == null ? 0 : 1);
        }

        return left.CompareTo(right);
      });
      // The list is non-empty here, because GetFenixFilesInPluginsDirectory returns null instead
      // of an empty list.
      FenixVersion = GetVersionOfFile(downloadedFenixVersionPaths.Last());
      FenixPath = downloadedFenixVersionPaths.Last();
      return true;
    }

    public static Version GetVersionOfFile(string file)
    {
      // Comma separators are turned into dots so versions written with commas still parse; a
      // missing or unparseable version returns null.
      Version.TryParse(FileVersionInfo.GetVersionInfo(file).FileVersion?.Replace(",", "."), out Version version);
      return version;
    }

    /// <summary>
    /// Returns null, never an empty list, when the folder is missing, is empty, or holds no
    /// matching file.
    /// </summary>
    public static List<string> GetFenixFilesInPluginsDirectory()
    {
      // Check to see what Fenix versions have been downloaded.
      if (!Directory.Exists(PluginsDirectory))
      {
        return null;
      }

      string[] pluginFiles = Directory.GetFiles(PluginsDirectory);

      if (pluginFiles.Length == 0)
      {
        return null;
      }

      var availableFenixVersions = pluginFiles.Where(IsFenixDll).ToList();

      if (availableFenixVersions.Count == 0)
      {
        return null;
      }
      return availableFenixVersions;
    }

    private static bool IsFenixDll(string file)
    {
      string fileName = Path.GetFileNameWithoutExtension(file);
      if (fileName == null)
      {
        return false;
      }
      // The name must start with the prefix (case-sensitive), end in .dll and pass signature
      // verification; && stops at the first failing test, so signatures are checked only for name
      // matches.
      return fileName.StartsWith(FenixDllPrefix) &&
             Path.GetExtension(file) == ".dll" &&
             SignatureHelper.VerifyFacebookSignature(file) == VerificationResult.Success;
    }

    public enum MachineType : ushort
    {
      ImageFileMachineUnknown = 0x0,      // Unknown
      ImageFileMachineAm33 = 0x1d3,       // Matsushita AM33
      ImageFileMachineAmd64 = 0x8664,     // x64
      ImageFileMachineArm = 0x1c0,        // ARM LE
      ImageFileMachineEbc = 0xebc,        //  EFI Byte Code
      ImageFileMachineI386 = 0x14c,       // Intel 386 or later procesors and compatible processors
      ImageFileMachineIa64 = 0x200,       // Intel Itanium processor family
      ImageFileMachineM32R = 0x9041,      // Mitsubishi M32R LE
      ImageFileMachineMips16 = 0x266,     // MIPS16
      ImageFileMachineMipsfpu = 0x366,    // MIPS with FPU
      ImageFileMachineMipsfpu16 = 0x466,  // MIPS16 with FPU
      ImageFileMachinePowerpc = 0x1f0,    // Power PC LE
      ImageFileMachinePowerpcfp = 0x1f1,  // Power PC with floating point support
      ImageFileMachineR4000 = 0x166,      // MIPS LE
      ImageFileMachineSh3 = 0x1a2,        // Hitachi SH3
      ImageFileMachineSh3Dsp = 0x1a3,     // Hitachi SH3 DSP
      ImageFileMachineSh4 = 0x1a6,        // Hitachi SH4
      ImageFileMachineSh5 = 0x1a8,        // Hitachi SH5
      ImageFileMachineThumb = 0x1c2,      // Thumb
      ImageFileMachineWcemipsv2 = 0x169   // MIPS LE WCE v2
    }

    public static MachineType GetDllMachineType(string dllPath)
    {
      // Offset 60 (0x3C) in the DOS header holds the file offset of the PE signature.
      const int peHeaderOffset = 60;
      using (var s = new FileStream(dllPath, FileMode.Open, FileAccess.Read))
      using (var bs = new BinaryReader(s))
      {
        s.Seek(peHeaderOffset, SeekOrigin.Begin);
        int peHeaderAddress = bs.ReadInt32();

        s.Seek(peHeaderAddress, SeekOrigin.Begin);
        uint peHeader = bs.ReadUInt32();

        // 0x00004550 is how the signature bytes 'P','E',0,0 read as a little-endian uint.
        if (peHeader != 0x00004550)
        {
          // Not supposed to happen unless we don't have a valid dll file.
          throw new Exception("Can't find PE header");
        }

        // The machine field directly follows the 4-byte signature, at the start of the COFF
        // header.
        MachineType machineType = (MachineType)bs.ReadUInt16();
        bs.Close();
        s.Close();
        return machineType;
      }
    }

    public static bool IsDll32Bit(string dllPath)
    {
      // Only i386 counts as 32-bit; any other machine type, including ARM, returns false.
      return (GetDllMachineType(dllPath) == MachineType.ImageFileMachineI386);
    }
  }
}

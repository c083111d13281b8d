/*
 * Stores the user's chosen host folder and its detected version as a small XML file under local
 * application data, and compares versions against two fixed versions. TryDetectMissionPlanner
 * turns a folder into an MpHostSelection by checking for MissionPlanner.exe and reading its
 * version through DetectVersion. Save writes that selection through a temporary file swapped into
 * place and copies the normalized values back into the object; TryLoad reads the file back and
 * Clear deletes it. NormalizeVersion shapes every stored and compared version, and
 * TrimDirectorySeparator keeps stored directories free of trailing separators so saved, reloaded
 * and compared paths line up. Failures come back as a false result with a user-facing reason
 * string rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace RotateWaypointsPlugin1 {
    /// <summary>
    /// Plain data record passed between detection, saving and loading; Save overwrites its fields
    /// with the normalized values it actually wrote.
    /// </summary>
    internal sealed class MpHostSelection {
        internal string MissionPlannerDirectory;
        internal string MissionPlannerVersion;
        internal string MissionPlannerExePath;
        /// <summary>
        /// Set to the current UTC time by detection and by Save; TryLoad sets it to
        /// DateTime.MinValue when the stored text does not parse.
        /// </summary>
        internal DateTime SavedUtc;
    }

    internal static class MpHostSelectionStore {
        internal const string BaselineVersion = "1.3.77";
        internal const string CurrentCertifiedVersion = "1.3.83";
        internal const string SelectorExeName = "PELVOTOR.MPVersionSelector.exe";

        /// <summary>
        /// Falls back to the temp folder when the local application data folder resolves to blank,
        /// so a path is always returned; the directory is not created here, Save creates it before
        /// writing.
        /// </summary>
        internal static string ConfigDirectory {
            get {
                string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if(string.IsNullOrWhiteSpace(basePath))
                    basePath = Path.GetTempPath();
                return Path.Combine(basePath, "RalriTro", "MissionPlanner", "Compatibility");
            }
        }

        internal static string ConfigPath {
            get { return Path.Combine(ConfigDirectory, "mp-host-selection.xml"); }
        }

        internal static bool IsBaselineVersion(string version) {
            return VersionEquals(version, BaselineVersion);
        }

        internal static bool IsCurrentCertifiedVersion(string version) {
            return VersionEquals(version, CurrentCertifiedVersion);
        }

        internal static bool VersionEquals(string value, string expected) {
            if(string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected))
                return false;
            Version a;
            Version b;
            if(Version.TryParse(NormalizeVersion(value), out a) && Version.TryParse(NormalizeVersion(expected), out b))
                return a.Major == b.Major && a.Minor == b.Minor && a.Build == b.Build;
            return string.Equals(NormalizeVersion(value), NormalizeVersion(expected), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims, then cuts at the first space, then at '+', then at '-', keeping the leading part:
        /// " 1.3.83-beta+abc (x64)" becomes "1.3.83-beta+abc", then "1.3.83-beta", then "1.3.83". A
        /// cut happens only when the marker is past the first character, so a leading '-' is kept.
        /// </summary>
        internal static string NormalizeVersion(string value) {
            if(string.IsNullOrWhiteSpace(value))
                return string.Empty;
            string normalized = value.Trim();
            int spaceIndex = normalized.IndexOf(' ');
            if(spaceIndex > 0)
                normalized = normalized.Substring(0, spaceIndex);
            int buildMetadataIndex = normalized.IndexOf('+');
            if(buildMetadataIndex > 0)
                normalized = normalized.Substring(0, buildMetadataIndex);
            int prereleaseIndex = normalized.IndexOf('-');
            if(prereleaseIndex > 0)
                normalized = normalized.Substring(0, prereleaseIndex);
            return normalized.Trim();
        }

        /// <summary>
        /// Resolves the folder to a full path and requires MissionPlanner.exe directly inside it. A
        /// version that cannot be read is replaced by the fixed text below instead of failing, so
        /// any folder holding the exe yields a selection. Exceptions from path resolution, such as
        /// invalid characters, end up in reason.
        /// </summary>
        internal static bool TryDetectMissionPlanner(string directory, out MpHostSelection selection, out string reason) {
            selection = null;
            reason = null;
            try {
                if(string.IsNullOrWhiteSpace(directory)) {
                    reason = "请选择 Mission Planner 主程序所在目录。";
                    return false;
                }
                string fullDirectory = Path.GetFullPath(directory.Trim());
                string exePath = Path.Combine(fullDirectory, "MissionPlanner.exe");
                if(!File.Exists(exePath)) {
                    reason = "这个文件夹里没有 MissionPlanner.exe，请重新选择。";
                    return false;
                }
                string version = DetectVersion(exePath);
                if(string.IsNullOrWhiteSpace(version))
                    version = "未知";
                selection = new MpHostSelection {
                    MissionPlannerDirectory = TrimDirectorySeparator(fullDirectory),
                    MissionPlannerExePath = exePath,
                    MissionPlannerVersion = version,
                    SavedUtc = DateTime.UtcNow
                };
                return true;
            } catch(Exception ex) {
                reason = "读取 Mission Planner 信息失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Tries ProductVersion, then FileVersion from the file's version resource, each
        /// normalized, and then the managed assembly version. Exceptions from each stage are
        /// swallowed so an unreadable or non-managed file falls through to the next stage and
        /// finally to an empty string.
        /// </summary>
        internal static string DetectVersion(string missionPlannerExe) {
            if(string.IsNullOrWhiteSpace(missionPlannerExe) || !File.Exists(missionPlannerExe))
                return string.Empty;
            try {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(missionPlannerExe);
                string productVersion = NormalizeVersion(info.ProductVersion);
                if(!string.IsNullOrWhiteSpace(productVersion))
                    return productVersion;
                string fileVersion = NormalizeVersion(info.FileVersion);
                if(!string.IsNullOrWhiteSpace(fileVersion))
                    return fileVersion;
            } catch { }
            try {
                AssemblyName name = AssemblyName.GetAssemblyName(missionPlannerExe);
                if(name != null && name.Version != null)
                    return name.Version.ToString();
            } catch { }
            return string.Empty;
        }

        /// <summary>
        /// Requires a root element named MissionPlannerHost and a non-blank Directory; a missing
        /// ExePath is rebuilt from the directory and a missing or unparsable SavedUtc becomes
        /// DateTime.MinValue. Paths are resolved to full paths and the version normalized, so a
        /// hand-edited file comes back in the same shape Save writes.
        /// </summary>
        internal static bool TryLoad(out MpHostSelection selection, out string reason) {
            selection = null;
            reason = null;
            try {
                if(!File.Exists(ConfigPath)) {
                    reason = "尚未保存 Mission Planner 版本设置。";
                    return false;
                }
                XDocument document = XDocument.Load(ConfigPath, LoadOptions.None);
                XElement root = document.Root;
                if(root == null || !string.Equals(root.Name.LocalName, "MissionPlannerHost", StringComparison.Ordinal)) {
                    reason = "版本设置文件格式不正确。";
                    return false;
                }
                string directory = Read(root, "Directory");
                string version = Read(root, "Version");
                string exePath = Read(root, "ExePath");
                string savedText = Read(root, "SavedUtc");
                if(string.IsNullOrWhiteSpace(directory)) {
                    reason = "版本设置里没有 Mission Planner 路径。";
                    return false;
                }
                if(string.IsNullOrWhiteSpace(exePath))
                    exePath = Path.Combine(directory, "MissionPlanner.exe");
                DateTime savedUtc;
                // AssumeUniversal with AdjustToUniversal keeps the round-trip "o" text written by
                // Save as UTC, and treats a stamp without an offset as UTC rather than local time.
                if(!DateTime.TryParse(savedText, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out savedUtc))
                    savedUtc = DateTime.MinValue;
                selection = new MpHostSelection {
                    MissionPlannerDirectory = TrimDirectorySeparator(Path.GetFullPath(directory)),
                    MissionPlannerExePath = Path.GetFullPath(exePath),
                    MissionPlannerVersion = NormalizeVersion(version),
                    SavedUtc = savedUtc
                };
                return true;
            } catch(Exception ex) {
                reason = "读取版本设置失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Needs a selection with a non-blank directory. Values are normalized as TryLoad does,
        /// written to a uniquely named temp file beside the config, then moved over the config with
        /// File.Replace, or File.Move when no config exists yet, so the config is swapped in one
        /// step instead of rewritten in place. The normalized values and new timestamp are copied
        /// into the selection only after the swap.
        /// </summary>
        internal static bool Save(MpHostSelection selection, out string reason) {
            reason = null;
            string tempPath = null;
            try {
                if(selection == null || string.IsNullOrWhiteSpace(selection.MissionPlannerDirectory)) {
                    reason = "没有可保存的 Mission Planner 路径。";
                    return false;
                }
                Directory.CreateDirectory(ConfigDirectory);
                // The GUID suffix keeps two saves from writing to the same temp file.
                tempPath = ConfigPath + ".tmp-" + Guid.NewGuid().ToString("N");
                string directory = TrimDirectorySeparator(Path.GetFullPath(selection.MissionPlannerDirectory));
                string exePath = string.IsNullOrWhiteSpace(selection.MissionPlannerExePath)
                    ? Path.Combine(directory, "MissionPlanner.exe")
                    : Path.GetFullPath(selection.MissionPlannerExePath);
                string version = NormalizeVersion(selection.MissionPlannerVersion);
                DateTime savedUtc = DateTime.UtcNow;
                XDocument document = new XDocument(
                    new XElement("MissionPlannerHost",
                        new XAttribute("schema", "1"),
                        new XElement("Directory", directory),
                        new XElement("ExePath", exePath),
                        new XElement("Version", version),
                        new XElement("SavedUtc", savedUtc.ToString("o", CultureInfo.InvariantCulture))));
                document.Save(tempPath, SaveOptions.DisableFormatting);
                if(File.Exists(ConfigPath))
                    File.Replace(tempPath, ConfigPath, null, true);
                else
                    File.Move(tempPath, ConfigPath);
                selection.MissionPlannerDirectory = directory;
                selection.MissionPlannerExePath = exePath;
                selection.MissionPlannerVersion = version;
                selection.SavedUtc = savedUtc;
                return true;
            } catch(PlatformNotSupportedException) {
                try {
                    string directory = TrimDirectorySeparator(Path.GetFullPath(selection.MissionPlannerDirectory));
                    string exePath = string.IsNullOrWhiteSpace(selection.MissionPlannerExePath)
                        ? Path.Combine(directory, "MissionPlanner.exe")
                        : Path.GetFullPath(selection.MissionPlannerExePath);
                    string version = NormalizeVersion(selection.MissionPlannerVersion);
                    DateTime savedUtc = DateTime.UtcNow;
                    Directory.CreateDirectory(ConfigDirectory);
                    XDocument document = new XDocument(
                        new XElement("MissionPlannerHost",
                            new XAttribute("schema", "1"),
                            new XElement("Directory", directory),
                            new XElement("ExePath", exePath),
                            new XElement("Version", version),
                            new XElement("SavedUtc", savedUtc.ToString("o", CultureInfo.InvariantCulture))));
                    document.Save(ConfigPath, SaveOptions.DisableFormatting);
                    try { File.Delete(tempPath); } catch { }
                    selection.MissionPlannerDirectory = directory;
                    selection.MissionPlannerExePath = exePath;
                    selection.MissionPlannerVersion = version;
                    selection.SavedUtc = savedUtc;
                    return true;
                } catch(Exception inner) {
                    reason = "保存版本设置失败：" + inner.Message;
                    return false;
                }
            } catch(Exception ex) {
                reason = "保存版本设置失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Removing the file is how callers return to the baseline default; failures are ignored,
        /// so callers cannot tell whether the file is gone.
        /// </summary>
        internal static void Clear() {
            try {
                if(File.Exists(ConfigPath))
                    File.Delete(ConfigPath);
            } catch { }
        }

        /// <summary>
        /// Compares full paths with trailing separators removed and case ignored, so "C:\MP\" and
        /// "c:\mp" match; blank or invalid paths give false instead of throwing.
        /// </summary>
        internal static bool SameDirectory(string a, string b) {
            try {
                if(string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                    return false;
                return string.Equals(TrimDirectorySeparator(Path.GetFullPath(a)),
                    TrimDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A missing element reads as an empty string and values are trimmed, so callers only need
        /// blank checks.
        /// </summary>
        private static string Read(XElement root, string name) {
            XElement element = root.Element(name);
            return element != null ? (element.Value ?? string.Empty).Trim() : string.Empty;
        }

        /// <summary>
        /// Strips trailing separators one at a time but stops at the path root: "C:\MP\\" becomes
        /// "C:\MP", while "C:\" is left as it is because it equals its own root.
        /// </summary>
        private static string TrimDirectorySeparator(string value) {
            if(string.IsNullOrEmpty(value))
                return value;
            string root = Path.GetPathRoot(value);
            while(value.Length > 1 && value.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                !string.Equals(value, root, StringComparison.OrdinalIgnoreCase)) {
                value = value.Substring(0, value.Length - 1);
            }
            return value;
        }
    }
}

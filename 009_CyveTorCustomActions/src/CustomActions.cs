/*
 * Windows Installer custom actions that keep the two settings files found beside the installer
 * package, read an optional INI file of property values placed there, resolve placeholders in the
 * install folder, and manage a per-user data folder recorded under the current user's registry
 * key. Settings are carried in two steps: one action copies each file to a temp file and lists
 * "tempPath*index" pairs in a property, and a second action reads that list back from
 * CustomActionData and copies the files into the target folder. Uninstall can delete the data
 * folder and its registry value, and every action except the registry writer logs exceptions and
 * reports success.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace CyveTorCustomActions
{
    public static class CustomActions
    {
        /// <summary>
        /// Windows message-box flag for Yes/No buttons, OR-ed into a user message so the installer
        /// shows a question.
        /// </summary>
        const int YesNoButtons = 0x4;
        const string DataDirectoryKeyPath = @"Software\Oblatix\CyveTor";
        const string DataDirectoryValueName = "DataDirectory";
        /// <summary>
        /// Order matters: the index stored with each temp path points into this array to recover
        /// the file name.
        /// </summary>
        static readonly string[] SettingsFileNames = new string[] { "CyveTorSettings.xml", "CyveTorTrackerSettings.json" };

        [CustomAction]
        public static ActionResult CopyCyveTorSettingsToTempFile(Session session)
        {
            try
            {
                var tempPaths = new List<string>();
                var i = 0;
                foreach(var settingsFileName in SettingsFileNames)
                {
                    // OriginalDatabase is the path of the package itself, so the settings files
                    // are looked for beside the .msi.
                    var sourcePath = Path.Combine(Path.GetDirectoryName(session["OriginalDatabase"]), settingsFileName);
                    session.Log($"Settings file source path: {sourcePath}");
                    if(File.Exists(sourcePath))
                    {
                        session.Log($"Source file exists.");
                        // GetTempFileName creates an empty file, so Copy must overwrite it.
                        var tempPath = Path.GetTempFileName();
                        File.Copy(sourcePath, tempPath, true);
                        // Example: if only the second file exists, the entry is
                        // "C:\...\tmpA1.tmp*1".
                        tempPaths.Add($"{tempPath}*{i}");
                    }
                    i++;
                }
                session["CYVETORSETTINGSTEMPPATH"] = String.Join(",", tempPaths);
            }
            catch(Exception e)
            {
                session.Log(e.ToString());
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult CopyCyveTorSettingsToInstallDir(Session session)
        {
            try
            {
                // CustomActionData is expected as "entries;targetDir", with entries in the
                // comma-separated form built by CopyCyveTorSettingsToTempFile. If no settings
                // file was saved, the entry list is empty, and the split gives one empty string
                // that has no '*' part.
                var customActionData = session["CustomActionData"].Split(';');
                // Each entry is "tempPath*index"; the index selects the name from
                // SettingsFileNames, so the installed file keeps its original name whatever the
                // temp name was.
                var tempPaths = customActionData[0].Split(',');

                foreach(var ipair in tempPaths)
                {
                    var pair = ipair.Split('*');
                    var tempPath = pair[0];
                    var i = int.Parse(pair[1]);
                    var targetPath = Path.Combine(customActionData[1], SettingsFileNames[i]);
                    session.Log($"Settings file temp path: {tempPath}");
                    session.Log($"Settings file target path: {targetPath}");
                    // The temp file is deleted after the copy, so running this again with the same
                    // data skips the entry.
                    if(File.Exists(tempPath))
                    {
                        session.Log($"Source file exists.");
                        File.Copy(tempPath, targetPath, true);
                        session.Log($"Deleting settings file: {tempPath}");
                        File.Delete(tempPath);
                    }
                }
            }
            catch(Exception e)
            {
                session.Log(e.ToString());
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SetPropertiesFromIniFile(Session session)
        {
            try
            {
                // Optional INI beside the package; each "NAME=value" line becomes an installer
                // property before later actions use it.
                var filePath = Path.Combine(Path.GetDirectoryName(session["OriginalDatabase"]), "CyveTorSetup.ini");
                session.Log($"Installation settings file path: {filePath}");
                if(File.Exists(filePath))
                {
                    session.Log($"Installation settings file exists.");
                    var lines = File.ReadAllLines(filePath);
                    session.Log($"Installation settings file contains {lines.Length} lines.");
                    var lineNumber = 0;
                    foreach(var line in lines)
                    {
                        lineNumber++;
                        var index = line.IndexOf('=');
                        // A line with no '=' (index -1) or starting with '=' (index 0) gives an
                        // empty name and is skipped; example "INSTALLDIR = C:\X" gives name
                        // "INSTALLDIR" and value "C:\X".
                        var name = index <= 0 ? "" : line.Substring(0, index).Trim();
                        if(name == "")
                        {
                            session.Log($"Ignoring line {lineNumber}: {line}");
                            continue;
                        }
                        // A trailing '=' as in "A=" gives an empty value, which still sets the
                        // property.
                        var value = index == line.Length - 1 ? "" : line.Substring(index + 1).Trim();

                        session[name] = value;
                    }
                }
            }
            catch(Exception e)
            {
                session.Log(e.ToString());
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult OnUninstall(Session session)
        {
            try
            {
                // UILevel 3 and above means the installer shows basic UI or more, so a question
                // can be asked; lower levels run silently.
                int uilevel = Convert.ToInt32(session["UILevel"]);
                string dataDir = ReadDataDirectoryValueFromRegistry();
                // The registry value, if any, names the data folder; otherwise the default
                // per-user folder under LocalApplicationData is used.
                if(string.IsNullOrEmpty(dataDir))
                    dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Oblatix\CyveTor");
                if(Directory.Exists(dataDir))
                {
                    string deletedata = session["DELETEDATA"];
                    // "1" means delete, any other non-empty value means keep without asking, and
                    // an empty or absent property leaves the choice to the prompt.
                    bool? deleteFlag = !string.IsNullOrEmpty(deletedata) ? (bool?)(deletedata == "1") : null;
                    if(uilevel >= 3 && !deleteFlag.HasValue)
                    {
                        Record rec = new Record();
                        rec.FormatString = string.Format(
                            "Would you like to remove CyveTor data files?\n\nWarning! All your CyveTor data will be lost!\n\nFolder {0} will be removed from the system!",
                            dataDir);
                        // Any answer other than Yes leaves the flag unset, so the folder is kept.
                        var result = session.Message(InstallMessage.User | (InstallMessage)YesNoButtons, rec);
                        session.Log("Message result: " + result);
                        if(result == MessageResult.Yes)
                        {
                            deleteFlag = true;
                        }
                    }

                    if(deleteFlag == true)
                    {
                        Directory.Delete(dataDir, true);
                        // Null makes the helper delete the stored value rather than write one.
                        WriteDataDirectoryValueToRegistry(null);
                    }
                }
            }
            catch(Exception e)
            {
                session.Log(e.ToString());
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult DeleteCyveTorSettings(Session session)
        {
            try
            {
                foreach(var settingsFileName in SettingsFileNames)
                {
                    // CustomActionData here is just the folder that holds the settings files.
                    var parentDir = session["CustomActionData"];
                    var filePath = Path.Combine(parentDir, settingsFileName);
                    session.Log($"Checking for cyvetor settings at {filePath}");
                    if(File.Exists(filePath))
                    {
                        session.Log($"{filePath} found. Deleting...");
                        File.Delete(filePath);
                        session.Log($"{filePath} deleted.");
                        // The folder is removed only when nothing is left in it, and the
                        // non-recursive delete keeps it that way; after removal, the next file
                        // name is reported as not found.
                        if(!Directory.EnumerateFiles(parentDir).Any() && !Directory.EnumerateDirectories(parentDir).Any())
                        {
                            session.Log($"{parentDir} is empty. Deleting...");
                            Directory.Delete(parentDir, false);
                            session.Log($"{parentDir} deleted.");
                        }
                        else
                        {
                            session.Log($"{parentDir} is not empty.");
                        }
                    }
                    else
                    {
                        session.Log($"{filePath} not found.");
                    }
                }
            }
            catch(Exception e)
            {
                session.Log(e.ToString());
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult WriteDataDirectoryToRegistry(Session session)
        {
            var oldValue = ReadDataDirectoryValueFromRegistry();
            var newValue = session["DATADIR"];

            session.Log("oldValue: " + (oldValue ?? "(null)"));
            session.Log("newValue: " + (newValue ?? "(null)"));

            // && binds tighter than ||: write when no value exists yet, or when a non-empty new
            // value differs from the stored one; example old "D:\A", new "" leaves the registry
            // unchanged.
            if(oldValue == null || newValue != "" && oldValue != newValue)
            {
                if(!WriteDataDirectoryValueToRegistry(newValue))
                {
                    session.Log("Could not create registry key '{0}'.", DataDirectoryKeyPath);
                    // A failed write of an empty value is tolerated; only a failed non-empty write
                    // fails the install.
                    if(newValue != "")
                        return ActionResult.Failure;
                }
                else
                {
                    session.Log("New value set");
                }
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult ResolveInstallDirVariables(Session session)
        {
            try
            {
                session["INSTALLDIR"] = ResolveDirectoryVariables(session["INSTALLDIR"]);
            }
            catch(Exception e)
            {
                session.Log(e.ToString());
            }
            return ActionResult.Success;
        }

        private static string ResolveDirectoryVariables(string path)
        {
            if(string.IsNullOrEmpty(path))
                return path;

            // Environment variables are replaced first, ignoring case, e.g.
            // "%localappdata%\CyveTor" becomes the real folder, and the bracket tokens are
            // expanded afterwards.
            return Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                .Where(environmentVariable => environmentVariable.Value != null)
                .Aggregate(path,
                    (current, environmentVariable) =>
                        current.ReplaceIgnoringCase("%" + environmentVariable.Key + "%",
                            (string)environmentVariable.Value))
                .ReplaceIgnoringCase("[LocalApplicationData]",
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))

                .ReplaceIgnoringCase("[ApplicationData]",
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))

                .ReplaceIgnoringCase("[MyDocuments]",
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal))

                .ReplaceIgnoringCase("[UsernameAndDomain]", GetUserAndDomain());
        }

        static string ReadDataDirectoryValueFromRegistry()
        {
            using(var k = Registry.CurrentUser.OpenSubKey(DataDirectoryKeyPath))
            {
                // Returns null when the key is missing or the value is not a string.
                return k?.GetValue(DataDirectoryValueName) as string;
            }
        }

        static bool WriteDataDirectoryValueToRegistry(string newValue)
        {
            // Opened writable; CreateSubKey is the fallback when the key does not exist yet.
            var k = Registry.CurrentUser.OpenSubKey(DataDirectoryKeyPath, true);
            try
            {
                if(k == null)
                    k = Registry.CurrentUser.CreateSubKey(DataDirectoryKeyPath);
                if(k == null)
                    return false;
                if(newValue == null)
                    k.DeleteValue(DataDirectoryValueName);
                else
                    k.SetValue(DataDirectoryValueName, newValue, RegistryValueKind.String);
                return true;
            }
            finally
            {
                // The key is disposed on every path, including the early false return and any
                // exception.
                if(k != null)
                    k.Dispose();
            }
        }

        static string GetUserAndDomain()
        {
            var n = WindowsIdentity.GetCurrent().Name.Split('\\');
            // "PC1\bob" on machine PC1 gives "bob"; "CORP\bob" gives "bob.CORP".
            return n.Length > 1 && string.Compare(n[0], Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) == 0
                ? n[1] : string.Format("{0}.{1}", n[1], n[0]);
        }

        public static string ReplaceIgnoringCase(this string content, string name, string value)
        {
            if(string.IsNullOrEmpty(name)) throw new ArgumentException("Name must not be empty.", "name");
            var result = content;
            var pos = 0;
            while(true)
            {
                // The search starts after the last inserted value, so text inside a replacement is
                // never matched again; example "%A%%A%" with value "%A%" ends as "%A%%A%" after
                // two passes.
                int index = result.IndexOf(name, pos, StringComparison.InvariantCultureIgnoreCase);
                if(index == -1)
                    break;
                result = result.Substring(0, index) + value + result.Substring(index + name.Length);
                pos = index + value.Length;
            }
            return result;
        }
    }
}

using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Principal;
using Xunit;

namespace CyveTorCustomActions.Tests
{
    // One class: the tests share the current user's registry value, so they must not run in parallel.
    public class CustomActionsTests : IDisposable
    {
        const string KeyPath = @"Software\Oblatix\CyveTor";
        readonly string dir = Path.Combine(Path.GetTempPath(), "cyvetor-ca-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter log = new StringWriter();
        readonly string savedDataDirectory;

        public CustomActionsTests()
        {
            Directory.CreateDirectory(dir);
            using(var k = Registry.CurrentUser.OpenSubKey(KeyPath))
                savedDataDirectory = k?.GetValue("DataDirectory") as string;
            SetDataDirectory(null);
        }

        public void Dispose()
        {
            SetDataDirectory(savedDataDirectory);
            if(Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        static void SetDataDirectory(string value)
        {
            using(var k = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                if(value != null)
                    k.SetValue("DataDirectory", value);
                else if(k.GetValue("DataDirectory") != null)
                    k.DeleteValue("DataDirectory");
            }
        }

        static string DataDirectory()
        {
            using(var k = Registry.CurrentUser.OpenSubKey(KeyPath))
                return k?.GetValue("DataDirectory") as string;
        }

        Session NewSession(params string[] properties)
        {
            var session = new Session(log);
            for(var i = 0; i < properties.Length; i += 2)
                session[properties[i]] = properties[i + 1];
            return session;
        }

        string MakeDir(string name, params string[] files)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(path);
            foreach(var file in files)
                File.WriteAllText(Path.Combine(path, file), file + " content");
            return path;
        }

        [Fact]
        public void InstallCopiesSettingsBesideTheInstallerThroughTempIntoInstallDir()
        {
            var setup = MakeDir("setup", "CyveTorSettings.xml", "CyveTorTrackerSettings.json");
            var installDir = MakeDir("install");
            var session = NewSession("OriginalDatabase", Path.Combine(setup, "CyveTor.msi"));

            Assert.Equal(ActionResult.Success, CustomActions.CopyCyveTorSettingsToTempFile(session));
            var entries = session["CYVETORSETTINGSTEMPPATH"].Split(',');
            Assert.Equal(2, entries.Length);
            Assert.EndsWith("*1", entries[1]);
            var deferred = NewSession("CustomActionData", session["CYVETORSETTINGSTEMPPATH"] + ";" + installDir);
            Assert.Equal(ActionResult.Success, CustomActions.CopyCyveTorSettingsToInstallDir(deferred));

            Assert.Equal("CyveTorSettings.xml content", File.ReadAllText(Path.Combine(installDir, "CyveTorSettings.xml")));
            Assert.Equal("CyveTorTrackerSettings.json content", File.ReadAllText(Path.Combine(installDir, "CyveTorTrackerSettings.json")));
            Assert.False(File.Exists(entries[0].Split('*')[0]));
        }

        [Fact]
        public void OnlyTheSecondSettingsFileKeepsItsIndex()
        {
            var setup = MakeDir("setup", "CyveTorTrackerSettings.json");
            var session = NewSession("OriginalDatabase", Path.Combine(setup, "CyveTor.msi"));

            CustomActions.CopyCyveTorSettingsToTempFile(session);

            var entry = session["CYVETORSETTINGSTEMPPATH"];
            Assert.EndsWith("*1", entry);
            File.Delete(entry.Split('*')[0]);
        }

        [Fact]
        public void CopyToInstallDirWithNoSavedFilesLogsAndSucceeds()
        {
            var installDir = MakeDir("install");
            var session = NewSession("CustomActionData", ";" + installDir);

            Assert.Equal(ActionResult.Success, CustomActions.CopyCyveTorSettingsToInstallDir(session));
            Assert.Contains("IndexOutOfRangeException", log.ToString());
            Assert.Empty(Directory.GetFiles(installDir));
        }

        [Fact]
        public void IniFileSetsPropertiesAndSkipsLinesWithoutName()
        {
            var setup = MakeDir("setup");
            File.WriteAllLines(Path.Combine(setup, "CyveTorSetup.ini"), new[] { " DATADIR = b=c ", "=x", "no equals", "EMPTY=" });
            var session = NewSession("OriginalDatabase", Path.Combine(setup, "CyveTor.msi"), "EMPTY", "before");

            CustomActions.SetPropertiesFromIniFile(session);

            Assert.Equal("b=c", session["DATADIR"]);
            Assert.Equal("", session["EMPTY"]);
            Assert.Contains("Ignoring line 2: =x", log.ToString());
            Assert.Contains("Ignoring line 3: no equals", log.ToString());
        }

        [Fact]
        public void WriteDataDirectoryStoresDatadirButEmptyValueKeepsExisting()
        {
            var data = MakeDir("data");
            Assert.Equal(ActionResult.Success, CustomActions.WriteDataDirectoryToRegistry(NewSession("DATADIR", data)));
            Assert.Equal(data, DataDirectory());

            CustomActions.WriteDataDirectoryToRegistry(NewSession());

            Assert.Equal(data, DataDirectory());
        }

        [Fact]
        public void UninstallWithDeleteDataDeletesFolderAndRegistryValue()
        {
            var data = MakeDir("data", "local.db");
            SetDataDirectory(data);

            CustomActions.OnUninstall(NewSession("UILevel", "5", "DELETEDATA", "1"));

            Assert.False(Directory.Exists(data));
            Assert.Null(DataDirectory());
        }

        [Fact]
        public void UninstallWithDeleteDataZeroKeepsFolderAndRegistryValue()
        {
            var data = MakeDir("data", "local.db");
            SetDataDirectory(data);
            var session = NewSession("UILevel", "5", "DELETEDATA", "0");
            session.MessageHandler = (type, record) => throw new InvalidOperationException("no dialog expected");

            CustomActions.OnUninstall(session);

            Assert.True(File.Exists(Path.Combine(data, "local.db")));
            Assert.Equal(data, DataDirectory());
        }

        [Fact]
        public void UninstallWithFullUiAsksAndDeletesOnYes()
        {
            var data = MakeDir("data", "local.db");
            SetDataDirectory(data);
            InstallMessage asked = 0;
            var session = NewSession("UILevel", "5");
            session.MessageHandler = (type, record) => { asked = type; return record.FormatString.Contains(data) ? MessageResult.Yes : MessageResult.No; };

            CustomActions.OnUninstall(session);

            Assert.Equal(InstallMessage.User | (InstallMessage)4, asked);
            Assert.False(Directory.Exists(data));
        }

        [Fact]
        public void DeleteSettingsRemovesFilesAndFolderOnlyWhenEmpty()
        {
            var installDir = MakeDir("install", "CyveTorSettings.xml", "CyveTorTrackerSettings.json");
            var otherDir = MakeDir("other", "CyveTorSettings.xml", "CyveTorTrackerSettings.json", "CyveTor.exe");

            CustomActions.DeleteCyveTorSettings(NewSession("CustomActionData", installDir));
            CustomActions.DeleteCyveTorSettings(NewSession("CustomActionData", otherDir));

            Assert.False(Directory.Exists(installDir));
            Assert.Equal(new[] { Path.Combine(otherDir, "CyveTor.exe") }, Directory.GetFiles(otherDir));
        }

        [Fact]
        public void ResolveInstallDirExpandsVariablesWhereTheHostNamesDomainAndUser()
        {
            Environment.SetEnvironmentVariable("CYVETOR_TEST_ROOT", dir);
            var session = NewSession("INSTALLDIR", @"%cyvetor_test_root%\[localapplicationdata]\CyveTor");

            Assert.Equal(ActionResult.Success, CustomActions.ResolveInstallDirVariables(session));

            if(WindowsIdentity.GetCurrent().Name.Contains(@"\"))
                Assert.Equal(dir + @"\" + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\CyveTor", session["INSTALLDIR"]);
            else
            {
                // Mono names the account without "DOMAIN\", which GetUserAndDomain does not expect.
                Assert.Equal(@"%cyvetor_test_root%\[localapplicationdata]\CyveTor", session["INSTALLDIR"]);
                Assert.Contains("IndexOutOfRangeException", log.ToString());
            }
        }

        [Fact]
        public void ReplaceIgnoringCaseDoesNotReplaceInsideTheInsertedValue()
        {
            Assert.Equal("x%A%y/x%A%y", "%a%/%A%".ReplaceIgnoringCase("%A%", "x%A%y"));
        }
    }
}

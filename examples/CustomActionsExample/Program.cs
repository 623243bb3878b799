using CyveTorCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;

namespace CustomActionsExample
{
    // Plays the installer's part for the custom actions, as msiexec would:
    //   install <path of the .msi> [NAME=value ...]
    //   uninstall [NAME=value ...]
    static class Program
    {
        static int Main(string[] args)
        {
            if(args.Length < 1 || args[0] != "install" && args[0] != "uninstall" || args[0] == "install" && args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CustomActionsExample install <installer.msi> [NAME=value ...]");
                Console.Error.WriteLine("       CustomActionsExample uninstall [NAME=value ...]");
                return 2;
            }

            var install = args[0] == "install";
            var session = NewSession();
            session["UILevel"] = "5";
            session["INSTALLDIR"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyveTor");
            var first = 1;
            if(install)
            {
                session["OriginalDatabase"] = Path.GetFullPath(args[1]);
                first = 2;
            }
            for(var i = first; i < args.Length; i++)
            {
                var index = args[i].IndexOf('=');
                if(index > 0)
                    session[args[i].Substring(0, index)] = args[i].Substring(index + 1);
            }

            return install ? Install(session) : Uninstall(session);
        }

        static int Install(Session session)
        {
            // Immediate actions, in the order of the install sequence.
            if(!Run("SetPropertiesFromIniFile", CustomActions.SetPropertiesFromIniFile, session)
                || !Run("ResolveInstallDirVariables", CustomActions.ResolveInstallDirVariables, session)
                || !Run("CopyCyveTorSettingsToTempFile", CustomActions.CopyCyveTorSettingsToTempFile, session)
                || !Run("WriteDataDirectoryToRegistry", CustomActions.WriteDataDirectoryToRegistry, session))
                return 1;

            Console.WriteLine("INSTALLDIR = " + session["INSTALLDIR"]);
            Directory.CreateDirectory(session["INSTALLDIR"]);

            // A deferred action sees only its CustomActionData.
            var deferred = NewSession();
            deferred["CustomActionData"] = session["CYVETORSETTINGSTEMPPATH"] + ";" + session["INSTALLDIR"];
            return Run("CopyCyveTorSettingsToInstallDir", CustomActions.CopyCyveTorSettingsToInstallDir, deferred) ? 0 : 1;
        }

        static int Uninstall(Session session)
        {
            if(!Run("OnUninstall", CustomActions.OnUninstall, session))
                return 1;

            var deferred = NewSession();
            deferred["CustomActionData"] = session["INSTALLDIR"];
            return Run("DeleteCyveTorSettings", CustomActions.DeleteCyveTorSettings, deferred) ? 0 : 1;
        }

        static Session NewSession()
        {
            var session = new Session(Console.Out);
            // The user answers the installer's message boxes on the console: "y" answers Yes.
            session.MessageHandler = (type, record) =>
            {
                Console.WriteLine(record.FormatString);
                Console.Write("[y/N] ");
                var answer = Console.ReadLine();
                return answer != null && answer.Trim().ToLowerInvariant() == "y" ? MessageResult.Yes : MessageResult.No;
            };
            return session;
        }

        static bool Run(string name, Func<Session, ActionResult> action, Session session)
        {
            Console.WriteLine("Action start: " + name);
            var result = action(session);
            Console.WriteLine("Action ended: " + name + ". Return value " + result + ".");
            return result == ActionResult.Success;
        }
    }
}

// Stands in for the Windows Installer session (Microsoft.Deployment.WindowsInstaller.Session) that
// hands installer properties, logging and messages to a custom action.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        readonly TextWriter log;

        public Session(TextWriter log)
        {
            this.log = log;
        }

        // Answers Message as the installer's user interface would; unset, no message is answered.
        public Func<InstallMessage, Record, MessageResult> MessageHandler { get; set; }

        // Property names are case-sensitive; an unset property reads as "", and setting "" or null
        // removes it.
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                if(string.IsNullOrEmpty(value))
                    properties.Remove(property);
                else
                    properties[property] = value;
            }
        }

        public void Log(string msg)
        {
            log.WriteLine(msg);
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public MessageResult Message(InstallMessage messageType, Record record)
        {
            return MessageHandler == null ? MessageResult.None : MessageHandler(messageType, record);
        }
    }
}

using System;

namespace CyveTor.Client.Storage.ServerCommunication
{
    public class ServerVersionNotSupportedException : Exception
    {
        public ServerVersionNotSupportedException(string message, Version minServerVersion)
            : base($"{message} Server version {minServerVersion} or later is needed.")
        {
            MinServerVersion = minServerVersion;
        }

        public Version MinServerVersion { get; }
    }
}

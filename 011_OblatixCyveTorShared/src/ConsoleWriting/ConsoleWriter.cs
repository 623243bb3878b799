using System;

namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
    public static partial class ConsoleWriter
    {
        public static void Info(string message)
        {
            Console.WriteLine(message);
        }
    }
}

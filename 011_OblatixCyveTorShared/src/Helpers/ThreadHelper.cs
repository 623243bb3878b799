using System;
using System.Threading;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ => action());
        }
    }
}

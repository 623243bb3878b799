using System;

namespace Shared
{
    public class ThreadSafeRandom
    {
        public int Next()
        {
            return Random.Shared.Next();
        }
    }
}

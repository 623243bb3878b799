using System;

namespace Oblatix.CyveTor.Shared
{
    public partial struct Date
    {
        public DateTime StartDateTime()
        {
            return DateTime;
        }
    }
}

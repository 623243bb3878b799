/*
 * Mutable data holder describing one reporting environment: device names and address, operating
 * system, .NET and application details, a UTC update time, and free-form extra entries.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.EnvironmentReporting
{
    public class ReportEnvironment
    {
        public ReportEnvironment()
        {
        }

        public string EnvironmentId { get; set; }
        public string DeviceDisplayName { get; set; }
        public string DeviceName { get; set; }
        public string DeviceSystemName { get; set; }
        public string DeviceAddress { get; set; }
        public string OperatingSystem { get; set; }
        public string DotNet { get; set; }
        public string Application { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public CyveTor.Storage.RandomSequence Timestamp { get; set; }
        /// <summary>
        /// Holds extra name/value details; no default is set, so it stays null until assigned.
        /// </summary>
        public Dictionary<string, string> Other { get; set; }
    }
}

/*
 * Holds licence state and the exceptions used for licensing failures.
 */
using System;
using Microsoft.Web.WebView2.Core;

namespace BravoMex
{
    public class LicenseStatus
    {
        public bool IsPro { get; set; }
        public int TrialMissionsUsed { get; set; }
        /// <summary>
        /// True only for a non-Pro licence with zero trial missions used; one used mission ends the
        /// trial.
        /// </summary>
        public bool TrialAvailable => !IsPro && TrialMissionsUsed < 1;
    }

    public class TrialExhaustedException : Exception
    {
        public TrialExhaustedException() : base("Trial mission sudah dipakai.") { }
    }

    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }
}

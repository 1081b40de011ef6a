using System;

namespace RotatorFWUpdate
{
    /// <summary>
    /// On return for CheckForUpdates, returns Success(True|False), UpdateAvailable(True|False),
    /// NewVersion if UpdateAvailable is True), URL if UpdateAvailable is True)
    /// </summary>
    public class CheckResult
    {
        /// <summary>
        /// Holds only what the constructor was given; it stays false until a result is built with
        /// sucess set.
        /// </summary>
        public bool CheckSuccessful { get; set; }
        public bool NewVersionAvailable { get; set; }
        public Version NewVersion { get; set; }
        public string URL { get; set; }
        /// <summary>
        /// Arguments are stored as given with no cross-checking, so a caller can pass a version and
        /// URL even when update is false, or null for both.
        /// </summary>
        public CheckResult(bool sucess, bool update, Version version, string url)
        {
            CheckSuccessful = sucess;
            NewVersionAvailable = update;
            NewVersion = version;
            URL = url;
        }
    }
}

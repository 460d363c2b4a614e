using System.Collections.Generic;

namespace VRC.CreatorCompanion.Core
{
    public static class UnityChangesets
    {
        /// <summary>
        /// Keyed by the same version strings as SupportedUnityVersions.
        /// </summary>
        public static Dictionary<string, string> Changesets { get; } = new()
        {
            { "2022.3.22f1", "887be4894c44" },
            { "2022.3.6f1", "b9e6e7e9fa2d" },
            { "2019.4.31f1", "bd5abf232a62" },
        };
    }
}

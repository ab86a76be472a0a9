// Stand-in for R2API's network compatibility (R2API.Utils): the attribute a mod declares, and the
// list of mods that every player must have, built from the loaded plug-ins. A plug-in is listed
// when its attribute asks everyone to have it, or when it has no attribute and depends hard on
// R2API; with VersionStrictness.EveryoneNeedSameModVersion its row carries the version.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        NoNeedForSync,
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        DifferentModVersionsAreOk,
        EveryoneNeedSameModVersion,
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
    }

    public static class NetworkModCompatibilityHelper
    {
        private const string R2ApiGuid = "com.bepis.r2api";

        // Rows are "guid" or "guid;version", sorted.
        public static IEnumerable<string> networkModList
        {
            get
            {
                var rows = new List<string>();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    Type type = info.PluginType;
                    if (type == null || info.Metadata == null)
                    {
                        continue;
                    }

                    NetworkCompatibility compatibility = type.GetCustomAttribute<NetworkCompatibility>();
                    bool listed = compatibility != null
                        ? compatibility.CompatibilityLevel == CompatibilityLevel.EveryoneMustHaveMod
                        : type.GetCustomAttributes<BepInDependency>().Any(dependency =>
                            dependency.DependencyGUID == R2ApiGuid && dependency.Flags == BepInDependency.DependencyFlags.HardDependency);
                    if (listed)
                    {
                        bool strict = compatibility == null || compatibility.VersionStrictness == VersionStrictness.EveryoneNeedSameModVersion;
                        rows.Add(strict ? info.Metadata.GUID + ";" + info.Metadata.Version : info.Metadata.GUID);
                    }
                }

                rows.Sort(StringComparer.Ordinal);
                return rows;
            }
        }

        // Hex SHA-256 of the rows joined with newlines.
        public static string networkModHash =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", networkModList))));
    }
}

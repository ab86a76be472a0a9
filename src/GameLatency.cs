/*
 * Builds LatencyEstimator instances fed by the game's network manager, with its filtered client
 * RTT as the RTT source, Time.time as the clock and a host check. Create passes neither a measured
 * estimator nor an initial RTT cap, and CreateEnforcer passes both through.
 */
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2LatencyMod
{
    /// <summary>游戏侧运行时数据源：读取 NetworkManagerSystem.filteredClientRttFrame 与主机身份。</summary>
    public static class GameLatency
    {
        public static LatencyEstimator Create()
        {
            return new LatencyEstimator(
                ReadSmoothedRttSeconds,
                () => Time.time,
                IsHost,
                null,
                null);
        }

        /// <summary>Enforcer 专用：在游戏侧 RTT 之外组合本 mod 自己测得的 RTT 样本与初始 RTT 上限。</summary>
        public static LatencyEstimator CreateEnforcer(MeasuredRttEstimator measured, System.Func<double> initialRttCapSeconds)
        {
            return new LatencyEstimator(
                ReadSmoothedRttSeconds,
                () => Time.time,
                IsHost,
                measured,
                initialRttCapSeconds);
        }

        public static double ReadSmoothedRttSeconds()
        {
            NetworkManagerSystem system = NetworkManagerSystem.singleton;
            // Returns 0 while no NetworkManagerSystem singleton exists.
            return system != null ? system.filteredClientRttFrame : 0d;
        }

        private static bool IsHost()
        {
            NetworkManagerSystem system = NetworkManagerSystem.singleton;
            // Reports not-host when the singleton is absent.
            return system != null && system.IsHost();
        }

        public static bool IsNetworkServerActive()
        {
            return NetworkServer.active;
        }
    }
}

// Stand-in for UnityEngine.Resources: assets the host has registered, loaded by path.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        // Host side: makes an asset loadable under a path.
        public static void Add(string path, Object asset) => Assets[path] = asset;

        public static T Load<T>(string path) where T : Object =>
            path != null && Assets.TryGetValue(path, out Object asset) ? asset as T : null;
    }
}

// Stand-in for RoR2's game-wide pieces the plug-in reads: load state, language, layers, authority
// and body-name helpers, the body catalog, teams, instance tracking, difficulty icons and the
// console variables of trajectory aim assist.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Application
    {
        public static bool loadFinished { get; private set; }

        public static event Action onLoad;

        // Host side: the game has finished loading.
        public static void FinishLoading()
        {
            loadFinished = true;
            onLoad?.Invoke();
        }
    }

    public static class Language
    {
        public static string currentLanguageName { get; set; } = "en";
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };

        public int intVal { get; private set; }
        public LayerMask mask => 1 << intVal;
    }

    public static class Util
    {
        /// <summary>
        /// Only hasAuthority is read here. RoR2 also grants effective authority to the server for
        /// an object that no client owns.
        /// </summary>
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) => networkIdentity && networkIdentity.hasAuthority;

        /// <summary>
        /// This gives the object's name. RoR2 instead looks up the body's display name through its
        /// CharacterBody and the current language.
        /// </summary>
        public static string GetBestBodyName(GameObject bodyObject) => bodyObject ? bodyObject.name : "???";
    }

    public enum BodyIndex
    {
        None = -1,
    }

    public static class BodyCatalog
    {
        private static readonly List<string> Names = new List<string>();

        // Host side: adds a body and returns its index.
        public static BodyIndex RegisterBody(string bodyName)
        {
            int index = Names.IndexOf(bodyName);
            if (index < 0)
            {
                Names.Add(bodyName);
                index = Names.Count - 1;
            }

            return (BodyIndex)index;
        }

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Names.IndexOf(bodyName);
    }

    public enum TeamIndex
    {
        None = -1,
        Player,
        Monster,
    }

    public struct TeamMask
    {
        public static TeamMask all => new TeamMask { mask = ~0 };

        private int mask;

        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public static class FriendlyFireManager
    {
        // Hits between different teams go through; an unteamed attacker hits anyone.
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            TeamComponent team = victim.body ? victim.body.teamComponent : null;
            // Same-team hits never proceed here. In RoR2, its friendly fire mode can let them
            // through.
            return attackerTeamIndex == TeamIndex.None || !team || team.teamIndex != attackerTeamIndex;
        }
    }

    public static class InstanceTracker
    {
        private static class Of<T>
        {
            internal static readonly List<T> List = new List<T>();
        }

        public static List<T> GetInstancesList<T>() => Of<T>.List;

        internal static void Add<T>(T instance) => Of<T>.List.Add(instance);

        internal static void Remove<T>(T instance) => Of<T>.List.Remove(instance);
    }

    public sealed class DifficultyDef
    {
        private readonly string iconPath;

        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color,
            string serverTag, bool countsAsHardMode)
        {
            // Only the icon path is kept and the other arguments are dropped. RoR2 stores them on
            // the def.
            this.iconPath = iconPath;
        }

        // Null when no sprite is loadable at the icon path.
        public Sprite GetIconSprite() => Resources.Load<Sprite>(iconPath);
    }

    public sealed class FloatConVar
    {
        public FloatConVar(float value)
        {
            this.value = value;
        }

        public float value { get; set; }
    }

    public sealed class BoolConVar
    {
        public BoolConVar(bool value)
        {
            this.value = value;
        }

        public bool value { get; set; }
    }

    public sealed class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Awake() => instance = this;
    }
}

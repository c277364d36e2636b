using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoClientTools.Game
{
    /// <summary>
    /// A guest's estimate of enemy health: the maximum less the damage seen in the hurt RPCs this
    /// client received. A new spawn starts again from full.
    /// </summary>
    internal static class ClientEnemyHealth
    {
        private static readonly Dictionary<EnemyHealth, int> damage = new Dictionary<EnemyHealth, int>();

        public static int Get(EnemyHealth health)
        {
            damage.TryGetValue(health, out int taken);
            return Mathf.Max(0, health.health - taken);
        }

        [HarmonyPatch(typeof(EnemyHealth), "HurtRPC")]
        private static class Hurt
        {
            private static void Postfix(EnemyHealth __instance, int _damage)
            {
                damage.TryGetValue(__instance, out int taken);
                damage[__instance] = taken + _damage;
            }
        }

        [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
        private static class Spawn
        {
            private static void Postfix(EnemyHealth __instance) => damage.Remove(__instance);
        }
    }
}

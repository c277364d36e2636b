/*
 * Reads enemy fields by name through Harmony field references, which are bound once when the class
 * first initializes. ActiveEnemies walks the enemy director's spawned list and yields the enemy of
 * each spawned parent while that enemy is active. Health, CurrentHealth and Name read through the
 * same references and tolerate destroyed objects, or a missing parent, by returning null.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace RepoClientTools.Game
{
    internal static class EnemyAccess
    {
        /// <summary>
        /// Field references read the field directly, whatever its access modifier, without
        /// reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyParent, Enemy> ParentEnemy =
            AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
        private static readonly AccessTools.FieldRef<Enemy, EnemyParent> Parent =
            AccessTools.FieldRefAccess<Enemy, EnemyParent>("EnemyParent");
        private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> HealthOf =
            AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
        private static readonly AccessTools.FieldRef<EnemyHealth, int> HealthCurrent =
            AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");

        /// <summary>
        /// Enemies whose parent has spawned, skipping destroyed and inactive ones.
        /// </summary>
        public static IEnumerable<Enemy> ActiveEnemies()
        {
            EnemyDirector director = EnemyDirector.instance;
            if (!director || director.enemiesSpawned == null) yield break;
            foreach (EnemyParent parent in director.enemiesSpawned)
            {
                // A destroyed parent fails Unity's bool check, and one that has not yet spawned is
                // skipped as well.
                if (!parent || !parent.Spawned) continue;
                Enemy enemy = ParentEnemy(parent);
                if (enemy && enemy.gameObject.activeInHierarchy) yield return enemy;
            }
        }

        public static EnemyHealth Health(Enemy enemy)
        {
            EnemyHealth health = HealthOf(enemy);
            // Turns a destroyed Unity object into a real null, so callers can test it with plain
            // null checks.
            return health ? health : null;
        }

        public static int CurrentHealth(EnemyHealth health) { return HealthCurrent(health); }

        /// <summary>
        /// With the Japanese menu the game's localized name is used, falling back to enemyName when
        /// it is empty.
        /// </summary>
        public static string Name(Enemy enemy, bool japanese)
        {
            EnemyParent parent = Parent(enemy);
            if (!parent) return null;
            // The localized name is read only in Japanese mode and only when the localized entry
            // exists.
            string localized = japanese && parent.enemyNameLocalized != null
                ? parent.enemyNameLocalized.GetLocalizedString() : null;
            // An empty or missing localized string falls back to enemyName.
            return string.IsNullOrEmpty(localized) ? parent.enemyName : localized;
        }
    }
}

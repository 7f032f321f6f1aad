/*
 * Harmony prefix that runs before NewMovement.GetHurt and only observes the hit: it neither alters
 * damage nor blocks the call. It estimates the damage actually dealt by checking the player's
 * state, scaling by the major-assist damage multiplier and zeroing it under the invincibility
 * cheat. If the result is 50 or more and the player survives, it raises the heavy-damage event.
 */
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Cheats;

namespace BetterHud
{
    [HarmonyPatch(typeof(NewMovement), "GetHurt")]
    public static class GetHurtPatch
    {
        [HarmonyPrefix]
        public static void Prefix(
            NewMovement __instance,
            ref int damage,
            bool invincible,
            bool ignoreInvincibility
        )
        {
            if (__instance == null)
            {
                Debug.LogError("[BetterHud][GetHurt] __instance is null!");
                return;
            }

            // A hit counts only if the player is alive, the level is not over, and either the hit
            // is not flagged invincible, the player is not on layer 15, or invincibility is
            // ignored. Non-positive damage is also discarded.
            bool originalPassed =
                !__instance.dead &&
                !__instance.levelOver &&
                (
                    !invincible ||
                    __instance.gameObject.layer != 15 ||
                    ignoreInvincibility
                );

            bool originalValid = originalPassed && damage > 0;

            if (!originalValid)
            {
                Debug.LogError(
                    "[BetterHud][GetHurt] Ignored by original damage conditions."
                );
                return;
            }

            int finalDamage = damage;

            AssistController assist = MonoSingleton<AssistController>.Instance;

            if (assist != null)
            {
                if (assist.majorEnabled)
                {
                    // Example: 60 damage with a damageTaken multiplier of 0.5 rounds to 30, which
                    // falls below the heavy threshold.
                    finalDamage = Mathf.RoundToInt(damage * assist.damageTaken);

                    Debug.LogError(
                        "[BetterHud][GetHurt] Major Assist changed damage: " +
                        $"{damage} -> {finalDamage}"
                    );
                }
            }
            else
            {
                Debug.LogError(
                    "[BetterHud][GetHurt] AssistController.Instance is null! " +
                    "Using original damage."
                );
            }

            if (Invincibility.Enabled)
            {
                Debug.LogError(
                    "[BetterHud][GetHurt] Invincibility.Enabled = true, finalDamage forced to 0."
                );

                finalDamage = 0;
            }

            // Hits that would kill are excluded. For example, 50 damage at 40 hp gives -10, so
            // nothing is raised.
            bool alive = __instance.hp - finalDamage > 0;

            if (!alive)
            {
                return;
            }

            if (finalDamage >= 50)
            {
                Debug.LogError(
                    $"[BetterHud][GetHurt] >>> HEAVY DAMAGE DETECTED: {finalDamage} <<<"
                );

                PlayerDamageEvents.TriggerHeavyDamage(finalDamage);
            }
        }
    }
}

/*
 * Static event that links the GetHurt prefix to any subscribed effects, passing the heavy hit's
 * damage value.
 */
using System;
using UnityEngine;

namespace BetterHud
{
    public static class PlayerDamageEvents
    {
        public static event Action<int> OnHeavyDamageTaken;

        internal static void TriggerHeavyDamage(int damage)
        {
            int listenerCount = OnHeavyDamageTaken?.GetInvocationList().Length ?? 0;

            Debug.LogError(
                $"[BetterHud][DamageEvent] TriggerHeavyDamage({damage}), listeners={listenerCount}"
            );

            // With no subscribers the event is null. Returning here avoids invoking it.
            if (listenerCount == 0)
            {
                Debug.LogError(
                    "[BetterHud][DamageEvent] WARNING: OnHeavyDamageTaken has no listeners!"
                );
                return;
            }

            // An exception from a handler is logged here instead of reaching the patched GetHurt.
            // Handlers later in the invocation list do not run for that hit.
            try
            {
                OnHeavyDamageTaken(damage);
            }
            catch (Exception ex)
            {
                Debug.LogError(
                    $"[BetterHud][DamageEvent] Exception while invoking event:\n{ex}"
                );
            }
        }
    }
}

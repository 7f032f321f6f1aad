/*
 * Plays a one-second screen effect whenever a heavy hit is reported. While enabled, the component
 * listens to PlayerDamageEvents. Each hit turns on the post-process handler's DeathEffect, then
 * fades the global shader floats _Sharpness and _Deathness from 1 to 0 in unscaled time before
 * switching DeathEffect off. Only one coroutine runs at a time, and a new hit restarts it from
 * full strength. If the player dies mid-effect, the floats are cleared but DeathEffect is left on.
 */
using System.Collections;
using UnityEngine;

namespace BetterHud
{
    public class HeavyDamageVisualEffect : MonoBehaviour
    {
        /// <summary>
        /// Holds the running effect so a new hit or disabling can stop it. It is set back to null
        /// whenever the effect ends.
        /// </summary>
        private Coroutine _effectCoroutine;

        private const float Duration = 1.0f;

        private void OnEnable()
        {
            PlayerDamageEvents.OnHeavyDamageTaken += HandleHeavyDamage;

            Debug.LogError(
                "[BetterHud][HeavyEffect] COMPONENT ENABLED - event subscribed."
            );
        }

        /// <summary>
        /// Unsubscribes first so no new effect can start, then stops any running one and clears the
        /// shader floats. DeathEffect is switched off only when the player is missing or alive.
        /// </summary>
        private void OnDisable()
        {
            PlayerDamageEvents.OnHeavyDamageTaken -= HandleHeavyDamage;

            Debug.LogError(
                "[BetterHud][HeavyEffect] COMPONENT DISABLED - event unsubscribed."
            );

            if (_effectCoroutine != null)
            {
                StopCoroutine(_effectCoroutine);
                _effectCoroutine = null;
            }

            ResetShaderValues();

            NewMovement player = MonoSingleton<NewMovement>.Instance;

            if (player == null || !player.dead)
            {
                SetDeathEffect(false);
            }
            else
            {
                Debug.LogError(
                    "[BetterHud][HeavyEffect] Player is dead, leaving " +
                    "DeathEffect control to original DeathSequence."
                );
            }
        }

        private void HandleHeavyDamage(int damage)
        {
            Debug.LogError(
                $"[BetterHud][HeavyEffect] HANDLE HEAVY DAMAGE: {damage}"
            );

            // Stopping the old coroutine skips its cleanup. The new one starts again at full
            // intensity, so the fade restarts from 1.
            if (_effectCoroutine != null)
            {
                Debug.LogError(
                    "[BetterHud][HeavyEffect] Previous effect coroutine found. Restarting."
                );

                StopCoroutine(_effectCoroutine);
                _effectCoroutine = null;
            }

            _effectCoroutine = StartCoroutine(
                DamageEffectRoutine(damage)
            );
        }

        private IEnumerator DamageEffectRoutine(int damage)
        {
            Debug.LogError(
                $"[BetterHud][HeavyEffect] EFFECT START | damage={damage}"
            );

            float elapsed = 0.0f;

            SetDeathEffect(true);

            Shader.SetGlobalFloat("_Sharpness", 1.0f);
            Shader.SetGlobalFloat("_Deathness", 1.0f);

            Debug.LogError(
                "[BetterHud][HeavyEffect] Shader values initialized: _Sharpness=1, _Deathness=1"
            );

            float nextLogTime = 0.5f;

            // Uses unscaled time so pauses and time-scale changes do not stretch the effect. At
            // 0.25 s elapsed, progress is 0.25 and both floats are 0.75.
            while (elapsed < Duration)
            {
                NewMovement player = MonoSingleton<NewMovement>.Instance;

                // On death, only the floats are reset and DeathEffect stays enabled.
                if (player != null && player.dead)
                {
                    Debug.LogError(
                        "[BetterHud][HeavyEffect] PLAYER DIED DURING EFFECT. " +
                        "Stopping custom effect without disabling original DeathEffect."
                    );

                    ResetShaderValues();

                    _effectCoroutine = null;
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;

                float progress = Mathf.Clamp01(elapsed / Duration);

                float intensity = Mathf.Lerp(1.0f, 0.0f, progress);

                Shader.SetGlobalFloat("_Sharpness", intensity);
                Shader.SetGlobalFloat("_Deathness", intensity);

                // Logs about every half second: the threshold advances by 0.5 after each log.
                if (elapsed >= nextLogTime)
                {
                    Debug.LogError(
                        $"[BetterHud][HeavyEffect] t={elapsed:F2}/{Duration:F2}, " +
                        $"progress={progress:F2}, " +
                        $"intensity={intensity:F2}"
                    );

                    nextLogTime += 0.5f;
                }

                yield return null;
            }

            ResetShaderValues();

            SetDeathEffect(false);

            _effectCoroutine = null;

            Debug.LogError(
                "[BetterHud][HeavyEffect] EFFECT FINISHED."
            );
        }

        /// <summary>
        /// If the handler is absent it logs and does nothing, so DeathEffect keeps whatever state
        /// it had.
        /// </summary>
        private void SetDeathEffect(bool enabled)
        {
            PostProcessV2_Handler handler =
                MonoSingleton<PostProcessV2_Handler>.Instance;

            if (handler == null)
            {
                Debug.LogError(
                    $"[BetterHud][HeavyEffect] Cannot set DeathEffect({enabled}): " +
                    "PostProcessV2_Handler.Instance is null!"
                );

                return;
            }

            handler.DeathEffect(enabled);

            Debug.LogError(
                $"[BetterHud][HeavyEffect] DeathEffect({enabled}) called."
            );
        }

        private void ResetShaderValues()
        {
            Shader.SetGlobalFloat("_Sharpness", 0.0f);
            Shader.SetGlobalFloat("_Deathness", 0.0f);

            Debug.LogError(
                "[BetterHud][HeavyEffect] Shader values reset to 0."
            );
        }
    }
}

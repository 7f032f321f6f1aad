/*
 * Keeps one screen-space panel pinned over one enemy. Initialize picks a collider to measure,
 * records how high its top sits above the enemy's pivot, and finds the two filler bars in the
 * panel. After that, each LateUpdate does the following: it destroys the panel once the enemy is
 * missing or dead, sets filler colour and height from the enemy's state and health, projects a
 * point halfway up the enemy to the screen, and sizes the panel to the projected collider box.
 * Every screen point passes through ApplyPostProcessCorrection, which rescales it from the
 * post-process handler's render size, read by reflection, to the real screen size.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHud
{
	public class EnemyTrackerUI : MonoBehaviour
	{
		/// <summary>
		/// These bound the width/height ratio accepted on the first measurement. A ratio outside
		/// the range falls back to 1:1.
		/// </summary>
		private const float MIN_ASPECT_RATIO = 0.05f;
		private const float MAX_ASPECT_RATIO = 20f;
		/// <summary>
		/// Projected widths or heights at or below this many pixels leave the panel size unchanged
		/// for that frame.
		/// </summary>
		private const float MIN_SCREEN_SIZE = 0.01f;

		private EnemyIdentifier enemy;
		private Enemy enemyComponent;
		private Collider enemyCollider;
		private RectTransform rectTransform;
		private Camera mainCamera;

		private RectTransform leftFiller;
		private RectTransform rightFiller;

		private Image leftFillerImage;
		private Image rightFillerImage;

		/// <summary>
		/// Vertical distance from the enemy's pivot to the top of its collider bounds, measured
		/// once in Initialize. LateUpdate places the panel at half this height.
		/// </summary>
		private float enemyHeightOffset;

		/// <summary>
		/// Measured once from the first usable projection and then frozen. It caps panel width at
		/// 700 times this value.
		/// </summary>
		private float enemyAspectRatio = 1f;
		private bool aspectRatioInitialized = false;

		private readonly static Color NORMAL_FILLER_COLOR = new Color(0f, 1f, 0f, 1f);

		private readonly static Color INVINCIBLE_FILLER_COLOR = new Color(0f, 1f, 1f, 1f);

		/// <summary>
		/// Cyan while the enemy is blessed, green otherwise, reapplied to both fillers every frame.
		/// It returns early when the enemy has no Enemy component, which leaves the prefab's
		/// colours.
		/// </summary>
		private void UpdateInvincibilityColor()
		{
			if (enemyComponent == null)
				return;

			Color targetColor = enemy.blessed ? INVINCIBLE_FILLER_COLOR : NORMAL_FILLER_COLOR;

			if (leftFiller != null)
			{
				Image img = leftFiller.GetComponent<Image>();
				if (img != null)
					img.color = targetColor;
			}

			if (rightFiller != null)
			{
				Image img = rightFiller.GetComponent<Image>();
				if (img != null)
					img.color = targetColor;
			}
		}

		/// <summary>
		/// Must run before the first LateUpdate. If the enemy is null it stops at once, and
		/// LateUpdate then destroys the panel on its next frame.
		/// </summary>
		public void Initialize(EnemyIdentifier targetEnemy)
		{
			enemy = targetEnemy;
			rectTransform = GetComponent<RectTransform>();

			if (enemy == null)
			{
				Debug.LogError("[TrackerPanel] Initialize received null enemy");
				return;
			}

			enemyComponent = targetEnemy.GetComponent<Enemy>();

			if (enemyComponent == null)
			{
				Debug.LogError(
					"[TrackerPanel] Enemy component NOT FOUND on " +
					targetEnemy.gameObject.name
				);
			}

			// Enemies whose name contains "Mass" (ignoring case) first try the sphere collider at
			// a fixed child path, then any sphere collider in their children.
			if (targetEnemy.name.IndexOf("Mass", System.StringComparison.OrdinalIgnoreCase) >= 0)
			{
				Transform spineBone = targetEnemy.transform.Find("scorpionboss3 (1)/Armature/spine2");

				if (spineBone != null)
				{
					enemyCollider = spineBone.GetComponent<SphereCollider>();
				}

				if (enemyCollider == null)
				{
					enemyCollider = targetEnemy.GetComponentInChildren<SphereCollider>();
				}
			}

			if (enemyCollider == null)
			{
				enemyCollider = enemy.GetComponent<Collider>();

				// A zero-size bounds box cannot be measured, so this takes the first child
				// collider with non-zero bounds. If no such child exists, the zero-size root
				// collider is kept.
				if (enemyCollider != null && enemyCollider.bounds.size == Vector3.zero)
				{
					Collider[] childColliders = enemy.GetComponentsInChildren<Collider>();
					for (int i = 0; i < childColliders.Length; i++)
					{
						if (childColliders[i].bounds.size != Vector3.zero)
						{
							enemyCollider = childColliders[i];
							break;
						}
					}
				}
			}

			// Returning here skips the filler lookup, so the bars never change. The panel is still
			// positioned each frame with a zero height offset and keeps its prefab size.
			if (enemyCollider == null)
			{
				Debug.LogWarning("[TrackerPanel] No collider found for " + enemy.name + ". Skipping tracker initialization.");
				return;
			}
			else
			{
				Debug.Log("[TrackerPanel] " + enemy.name +
					" Collider = " + enemyCollider.GetType().Name +
					", " + $"Bounds = {enemyCollider.bounds.size}");
			}

			if (enemyCollider != null)
			{
				Bounds bounds = enemyCollider.bounds;
				// Example: pivot at y 0 and bounds centre at y 1 with extent 1 give an offset of
				// 2, so the panel tracks the point 1 unit above the pivot.
				enemyHeightOffset = (bounds.center - enemy.transform.position).y + bounds.extents.y;
			}

			// Find only searches direct children by exact name. The "as" cast leaves a filler null
			// if the child is not a RectTransform.
			Transform leftBorder = transform.Find("LeftBorder");
			Transform rightBorder = transform.Find("RightBorder");

			if (leftBorder != null)
			{
				leftFiller = leftBorder.Find("LeftFiller") as RectTransform;
			}
			else
			{
				Debug.LogError("[TrackerPanel] LeftBorder NOT FOUND on tracker prefab. Tracker: " + gameObject.name);
			}

			if (rightBorder != null)
			{
				rightFiller = rightBorder.Find("RightFiller") as RectTransform;
			}
			else
			{
				Debug.LogError("[TrackerPanel] RightBorder NOT FOUND on tracker prefab. Tracker: " + gameObject.name);
			}
		}

		/// <summary>
		/// Fill is health divided by original health, clamped to 0..1. For example, 30 of 120 sets
		/// each filler's top anchor to 0.25 of its parent. Health above the original clamps to 1.
		/// </summary>
		private void UpdateHealthFillers()
		{
			if (enemyComponent == null)
				return;

			// A non-positive original health would divide by zero. It is logged every frame and
			// the bars keep their last height.
			if (enemyComponent.originalHealth <= 0f)
			{
				Debug.LogError(
					$"[TrackerPanel] Invalid originalHealth for {enemy.name}: {enemyComponent.originalHealth}"
				);

				return;
			}

			float fill = Mathf.Clamp01(
				enemyComponent.health / enemyComponent.originalHealth
			);

			if (leftFiller != null)
			{
				Vector2 anchorMax = leftFiller.anchorMax;
				anchorMax.y = fill;
				leftFiller.anchorMax = anchorMax;
			}

			if (rightFiller != null)
			{
				Vector2 anchorMax = rightFiller.anchorMax;
				anchorMax.y = fill;
				rightFiller.anchorMax = anchorMax;
			}
		}

		private void LateUpdate()
		{
			// The panel owns its own lifetime: it destroys itself as soon as the enemy is gone,
			// dead or at zero health. Trackpanel then drops its entry because the stored panel
			// compares equal to null.
			if (enemy == null || enemy.dead || enemy.health <= 0f || enemy.transform == null)
			{
				Destroy(gameObject);

				return;
			}

			UpdateInvincibilityColor();

			UpdateHealthFillers();

			if (rectTransform == null)
				return;

			// The camera is looked up lazily and cached. It prefers the CameraController's camera
			// and otherwise uses Camera.main. If neither exists, the panel is left in place and
			// the lookup retries next frame.
			if (mainCamera == null)
			{
				if (MonoSingleton<CameraController>.Instance != null)
				{
					mainCamera = MonoSingleton<CameraController>.Instance.cam;
				}
				else
				{
					mainCamera = Camera.main;
				}

				if (mainCamera == null)
					return;
			}

			Vector3 worldPosition = enemy.transform.position + Vector3.up * (enemyHeightOffset * 0.5f);
			Vector3 screenPosition = mainCamera.WorldToScreenPoint(worldPosition);

			ApplyPostProcessCorrection(ref screenPosition);

			// A negative z means the point is behind the camera. The panel is parked far
			// off-screen instead of being hidden, and its size is not updated.
			if (screenPosition.z < 0f)
			{
				rectTransform.position = new Vector3(-9999f, -9999f, 0f);
			}
			else
			{
				rectTransform.position = screenPosition;
				UpdateTrackerSize();
			}
		}

		/// <summary>
		/// Projects all eight corners of the collider's world-space box and sizes the panel to
		/// their screen-space bounding rectangle.
		/// </summary>
		private void UpdateTrackerSize()
		{
			if (enemyCollider == null)
				return;

			Bounds bounds = enemyCollider.bounds;

			Vector3[] corners = new Vector3[8];

			Vector3 min = bounds.min;
			Vector3 max = bounds.max;

			corners[0] = new Vector3(min.x, min.y, min.z);
			corners[1] = new Vector3(min.x, min.y, max.z);
			corners[2] = new Vector3(min.x, max.y, min.z);
			corners[3] = new Vector3(min.x, max.y, max.z);

			corners[4] = new Vector3(max.x, min.y, min.z);
			corners[5] = new Vector3(max.x, min.y, max.z);
			corners[6] = new Vector3(max.x, max.y, min.z);
			corners[7] = new Vector3(max.x, max.y, max.z);

			float minScreenX = float.MaxValue;
			float maxScreenX = float.MinValue;
			float minScreenY = float.MaxValue;
			float maxScreenY = float.MinValue;

			bool anyVisible = false;

			for (int i = 0; i < corners.Length; i++)
			{
				Vector3 screenPoint = mainCamera.WorldToScreenPoint(corners[i]);

				// Corners behind the camera project to mirrored positions, so they are left out.
				// If all eight are behind, the size stays as it was.
				if (screenPoint.z < 0f)
					continue; // skip punkter bag kamera

				ApplyPostProcessCorrection(ref screenPoint);

				if (screenPoint.x < minScreenX) minScreenX = screenPoint.x;
				if (screenPoint.x > maxScreenX) maxScreenX = screenPoint.x;
				if (screenPoint.y < minScreenY) minScreenY = screenPoint.y;
				if (screenPoint.y > maxScreenY) maxScreenY = screenPoint.y;

				anyVisible = true;
			}

			if (!anyVisible)
				return;

			float screenWidth = maxScreenX - minScreenX;
			float screenHeight = maxScreenY - minScreenY;

			if (screenWidth <= MIN_SCREEN_SIZE || screenHeight <= MIN_SCREEN_SIZE)
			{
				return;
			}

			// Only the first usable measurement sets the ratio. For example, a 200×100 box gives
			// 2.0. A value outside 0.05..20 becomes 1, and either way it is never measured again.
			if (!aspectRatioInitialized)
			{
				float calculated = screenWidth / screenHeight;

				if (calculated >= MIN_ASPECT_RATIO &&
					calculated <= MAX_ASPECT_RATIO)
				{
					enemyAspectRatio = calculated;
					aspectRatioInitialized = true;

					Debug.Log(
						$"[TrackerPanel] Aspect ratio initialized for {enemy.name}: " +
						$"{enemyAspectRatio:F3}");
				}
				else
				{
					enemyAspectRatio = 1f;
					aspectRatioInitialized = true;

					Debug.LogWarning(
						$"[TrackerPanel] Invalid aspect ratio for {enemy.name}: " +
						$"{calculated:F3}. Using 1:1.");
				}
			}

			// Height caps at 700 and width at 700 times the ratio. With a ratio of 2, a 1600×900
			// projection becomes 1400×700.
			float finalHeight = Mathf.Min(screenHeight, 700f);
			float finalWidth = Mathf.Min(screenWidth, 700f * enemyAspectRatio);

			if (finalWidth <= 0f ||
				finalHeight <= 0f)
			{
				return;
			}

			rectTransform.SetSizeWithCurrentAnchors(
				RectTransform.Axis.Horizontal,
				finalWidth
			);

			rectTransform.SetSizeWithCurrentAnchors(
				RectTransform.Axis.Vertical,
				finalHeight
			);
		}

		/// <summary>
		/// Multiplies x and y by the screen size divided by the handler's width and height fields.
		/// For example, a width of 960 on a 1920-pixel screen doubles x. Depth is left unchanged,
		/// and nothing happens if either field is zero or negative or the handler is absent.
		/// </summary>
		private void ApplyPostProcessCorrection(ref Vector3 screenPoint)
		{
			if (MonoSingleton<PostProcessV2_Handler>.Instance != null)
			{
				int ppWidth = GetPrivateField<int>(
					MonoSingleton<PostProcessV2_Handler>.Instance,
					"width"
				);

				int ppHeight = GetPrivateField<int>(
					MonoSingleton<PostProcessV2_Handler>.Instance,
					"height"
				);

				if (ppWidth > 0 && ppHeight > 0)
				{
					screenPoint.x *= (float)Screen.width / ppWidth;
					screenPoint.y *= (float)Screen.height / ppHeight;
				}
			}
		}

		/// <summary>
		/// Reads a public or non-public instance field by name through reflection. It returns
		/// default when the instance is null or no such field exists. The cast throws if the
		/// field's value is not a T.
		/// </summary>
		private T GetPrivateField<T>(object instance, string fieldName)
		{
			if (instance == null)
				return default(T);

			var field = instance.GetType().GetField(
				fieldName,
				System.Reflection.BindingFlags.Instance |
				System.Reflection.BindingFlags.NonPublic |
				System.Reflection.BindingFlags.Public
			);

			if (field == null)
				return default(T);

			return (T)field.GetValue(instance);
		}
	}
}

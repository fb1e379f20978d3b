/*
 * Two spotlights mounted beside the main camera follow one registered target at a time. Register
 * and RegisterMedicalBag build TargetState entries. On each unpaused frame, LateUpdate prunes
 * those entries, tests which are inside the camera view, samples how fast each one approaches, and
 * picks the target with the shortest estimated time to reach the camera for three to five seconds.
 * While exactly one living animal remains, a registered bag joins the rotation: it is forced in
 * after two other picks, lit for at most one second, then held back for three to five seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class GaiaForestZombieSpotlights : MonoBehaviour {
    /// <summary>
    /// Tracking record for one target; bag entries leave target null and use the bag fields
    /// instead.
    /// </summary>
    sealed class TargetState {
        public AnimatedTarget target;
        /// <summary>
        /// Camera distance at the previous sample, meaningful only while hasDistance is true.
        /// </summary>
        public float lastDistance;
        /// <summary>
        /// Smoothed approach speed in units per second, never negative, since receding counts as
        /// zero.
        /// </summary>
        public float closingSpeed;
        public bool hasDistance;
        public SkinnedMeshRenderer[] renderers;
        public bool visible;
        public bool isAnimal;
        public bool aimAtHead;
        public Transform head;
        public bool isMedicalBag;
        public GameObject medicalBag;
        public Renderer medicalBagRenderer;
    }

    readonly List<TargetState> targets = new List<TargetState>();
    /// <summary>
    /// Index 0 is the left light and index 1 the right; EnsureLights creates them on first use.
    /// </summary>
    readonly Light[] lights = new Light[2];
    TargetState current;
    TargetState medicalBag;
    /// <summary>
    /// Picks made while the bag was visible but not chosen; reaching two forces the bag next.
    /// </summary>
    int selectionsSinceMedicalBag;
    /// <summary>
    /// Seconds until the current pick may be replaced.
    /// </summary>
    float selectionTimer;
    /// <summary>
    /// Seconds the bag stays out of view tests after its spotlight; it only runs down while one
    /// animal lives.
    /// </summary>
    float medicalBagCooldown;
    /// <summary>
    /// Time since the last distance sample; samples are taken every 0.4 seconds.
    /// </summary>
    float sampleTimer;
    /// <summary>
    /// Set on paused frames so the first unpaused frame discards stale distance history.
    /// </summary>
    bool wasPaused;

    /// <summary>
    /// Null targets are ignored, and registering a target twice gives two entries. The head bone is
    /// looked up only for humanoid avatars; otherwise GetAimPoint falls back to a height estimate.
    /// </summary>
    public void Register(AnimatedTarget target, bool isAnimal = false, bool aimAtHead = false) {
        if (target != null) {
            // Renderers are collected including inactive ones, because IsInCameraView decides
            // their state each frame.
            TargetState state = new TargetState{target = target, renderers = target.GetComponentsInChildren<SkinnedMeshRenderer>(true), isAnimal = isAnimal, aimAtHead = aimAtHead};
            if (aimAtHead) {
                Animator animator = target.GetComponentInChildren<Animator>(true);
                if (animator != null && animator.avatar != null && animator.avatar.isValid && animator.isHuman) {
                    state.head = animator.GetBoneTransform(HumanBodyBones.Head);
                }
            }
            targets.Add(state);
        }
    }

    public void RegisterMedicalBag(GameObject bag) {
        if (bag == null) {
            return;
        }
        medicalBag = new TargetState{isMedicalBag = true, medicalBag = bag, medicalBagRenderer = bag.GetComponentInChildren<Renderer>(true)};
        targets.Add(medicalBag);
    }

    /// <summary>
    /// Runs in LateUpdate so the lights aim at positions after this frame's Update and animation.
    /// On paused frames the lights keep their last pose and only wasPaused is set.
    /// </summary>
    void LateUpdate() {
        if (!Singleton<PauseManager>.Instance.IsPaused) {
            Camera camera = Camera.main;
            if (camera == null) {
                return;
            }
            EnsureLights(camera);
            for (int i = 0; i < lights.Length; i++) {
                float side = i == 0 ? -1f : 1f;
                // The lights sit 1.2 units to each side of the camera and 0.4 above it, and are
                // re-placed every frame so they follow it. Enabling them here also undoes
                // OnDisable.
                lights[i].transform.position = camera.transform.position + camera.transform.right * side * 1.2f + camera.transform.up * 0.4f;
                lights[i].enabled = true;
            }
            // History is reset after a pause so a closing speed is never computed across the
            // paused interval.
            if (wasPaused) {
                foreach (TargetState state in targets) {
                    state.hasDistance = false;
                }
                sampleTimer = 0f;
                wasPaused = false;
            }
            // Unity's null check is true for a destroyed bag, so the cached reference is dropped
            // along with its list entry below.
            if (medicalBag != null && medicalBag.medicalBag == null) {
                medicalBag = null;
            }
            // Destroyed targets and dead non-animals are removed; dead animals stay registered but
            // never count as living or visible.
            targets.RemoveAll(state => state.isMedicalBag ? state.medicalBag == null : state.target == null || state.target.IsDie && !state.isAnimal);
            int livingAnimals = 0;
            foreach (TargetState state in targets) {
                if (state.isAnimal && state.target != null && !state.target.IsDie) {
                    livingAnimals++;
                }
            }
            selectionTimer -= Time.deltaTime;
            // With exactly one living animal the bag cooldown runs down. A lit bag gets at most
            // one second, then it is released and hidden for 3 to 5 seconds.
            if (livingAnimals == 1) {
                medicalBagCooldown = Mathf.Max(0f, medicalBagCooldown - Time.deltaTime);
                if (medicalBag != null && current == medicalBag) {
                    selectionTimer = Mathf.Min(selectionTimer, 1f);
                    if (selectionTimer <= 0f) {
                        current = null;
                        medicalBagCooldown = UnityEngine.Random.Range(3f, 5f);
                    }
                }
            } else {
                medicalBagCooldown = 0f;
            }
            int visibleCount = 0;
            foreach (TargetState state in targets) {
                // A bag counts only when fewer than two animals live and its cooldown is spent.
                // For example, with zero animals the cooldown is forced to 0, so the bag
                // qualifies.
                state.visible = (!state.isMedicalBag || livingAnimals < 2 && medicalBagCooldown <= 0f) && IsInCameraView(state, camera);
                if (state.visible) {
                    visibleCount++;
                }
            }
            // When nothing is visible, the pick and history are cleared and the lights point
            // straight along the camera's view.
            if (visibleCount == 0) {
                current = null;
                selectionsSinceMedicalBag = 0;
                foreach (TargetState state in targets) {
                    state.hasDistance = false;
                }
                sampleTimer = 0f;
                foreach (Light light in lights) {
                    light.transform.rotation = camera.transform.rotation;
                }
                return;
            }
            sampleTimer += Time.deltaTime;
            // Example: a distance of 20, then 18 after 0.4 s, gives 5 per second; with a previous
            // speed of 1, the smoothed speed becomes 3. Bags and inactive or dead targets keep no
            // history.
            if (sampleTimer >= 0.4f) {
                foreach (TargetState state in targets) {
                    if (state.isMedicalBag || !state.target.gameObject.activeInHierarchy || state.target.IsDie) {
                        state.hasDistance = false;
                        state.closingSpeed = 0f;
                        continue;
                    }
                    float distance = Vector3.Distance(camera.transform.position, state.target.transform.position);
                    if (state.hasDistance) {
                        // Dividing by the real elapsed sampleTimer, which may exceed 0.4, keeps
                        // the speed in units per second.
                        float closingSpeed = Mathf.Max(0f, (state.lastDistance - distance) / sampleTimer);
                        state.closingSpeed = Mathf.Lerp(state.closingSpeed, closingSpeed, 0.5f);
                    }
                    state.lastDistance = distance;
                    state.hasDistance = true;
                }
                sampleTimer = 0f;
            }
            if (current == null || !targets.Contains(current) || !current.visible || selectionTimer <= 0f) {
                TargetState selected = null;
                float best = float.PositiveInfinity;
                // A visible bag wins outright after two other picks, unless it is the one already
                // lit.
                if (medicalBag != null && medicalBag.visible && current != medicalBag && selectionsSinceMedicalBag >= 2) {
                    selected = medicalBag;
                } else {
                    foreach (TargetState state in targets) {
                        // With more than one visible target the current one is skipped so the
                        // light moves on; when it is alone it may be picked again.
                        if (!state.visible || visibleCount > 1 && state == current) {
                            continue;
                        }
                        Vector3 point = state.isMedicalBag ? GetTargetPoint(state) : state.target.transform.position;
                        // The score approximates seconds until arrival, with speed floored at 0.4.
                        // Example: 20 units at 5 per second scores 4, while 6 units standing still
                        // scores 15, so the farther approaching target wins. Bags always score
                        // distance / 0.4.
                        float score = Vector3.Distance(camera.transform.position, point) / Mathf.Max(state.closingSpeed, 0.4f);
                        if (score < best) {
                            best = score;
                            selected = state;
                        }
                    }
                }
                current = selected;
                if (medicalBag == null || !medicalBag.visible || current == medicalBag) {
                    selectionsSinceMedicalBag = 0;
                } else {
                    selectionsSinceMedicalBag++;
                }
                // A bag lit while one animal lives holds for 1 second; anything else holds a
                // random 3 to 5 seconds.
                selectionTimer = current == medicalBag && livingAnimals == 1 ? 1f : UnityEngine.Random.Range(3f, 5f);
            }
            if (current == null) {
                return;
            }
            Vector3 aimPoint = GetAimPoint(current);
            for (int i = 0; i < lights.Length; i++) {
                Light light = lights[i];
                Vector3 direction = aimPoint - light.transform.position;
                // Near-zero directions are skipped because LookRotation has no defined facing for
                // them.
                if (direction.sqrMagnitude > 0.0001f) {
                    light.transform.rotation = Quaternion.LookRotation(direction);
                }
                // The range reaches the target with 6 units to spare and never drops below 30; a
                // target 40 units away gives 46.
                light.range = Mathf.Max(30f, direction.magnitude + 6f);
            }
            return;
        }

        wasPaused = true;
    }

    /// <summary>
    /// Only a point-in-frustum test; nothing checks whether other geometry blocks the line of
    /// sight.
    /// </summary>
    bool IsInCameraView(TargetState state, Camera camera) {
        if (state.isMedicalBag) {
            if (state.medicalBag == null || !state.medicalBag.activeInHierarchy || state.medicalBagRenderer == null || !state.medicalBagRenderer.enabled || !state.medicalBagRenderer.gameObject.activeInHierarchy || (camera.cullingMask & (1 << state.medicalBagRenderer.gameObject.layer)) == 0) {
                return false;
            }
        } else if (!state.target.gameObject.activeInHierarchy || state.target.IsDie) {
            return false;
        }

        Vector3 viewport = camera.WorldToViewportPoint(GetTargetPoint(state));
        // Viewport z is depth in world units in front of the camera, so it is compared with the
        // clip planes; x and y must lie within 0 to 1.
        if (viewport.z < camera.nearClipPlane || viewport.z > camera.farClipPlane || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) {
            return false;
        }
        // Targets without skinned renderers pass on position alone; others need one enabled,
        // active renderer on a layer the camera draws.
        if (state.isMedicalBag || state.renderers.Length == 0) {
            return true;
        }

        foreach (SkinnedMeshRenderer renderer in state.renderers) {
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && (camera.cullingMask & (1 << renderer.gameObject.layer)) != 0) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A bag uses its renderer's bounds centre, and an animal the bounds centre of its first
    /// enabled, active renderer. Otherwise the height above the pivot comes from the vertical
    /// scale: all of it for people, half for animals, so a scale y of 1.8 gives a point 1.8 units
    /// up. Abs keeps mirrored scales pointing upward.
    /// </summary>
    static Vector3 GetTargetPoint(TargetState state) {
        if (state.isMedicalBag) {
            return state.medicalBagRenderer != null ? state.medicalBagRenderer.bounds.center : state.medicalBag.transform.position;
        }
        if (state.isAnimal) {
            foreach (SkinnedMeshRenderer renderer in state.renderers) {
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy) {
                    return renderer.bounds.center;
                }
            }
        }
        float fraction = state.isAnimal ? 0.5f : 1f;
        return state.target.transform.position + Vector3.up * Mathf.Abs(state.target.transform.lossyScale.y) * fraction;
    }

    /// <summary>
    /// Head-aimed targets use the head bone while it is active, otherwise 1.6 times the vertical
    /// scale above the pivot; bags never set aimAtHead.
    /// </summary>
    static Vector3 GetAimPoint(TargetState state) {
        if (!state.aimAtHead) {
            return GetTargetPoint(state);
        }
        if (state.head != null && state.head.gameObject.activeInHierarchy) {
            return state.head.position;
        }
        return state.target.transform.position + Vector3.up * Mathf.Abs(state.target.transform.lossyScale.y) * 1.6f;
    }

    /// <summary>
    /// Missing or destroyed lights are rebuilt. They are parented to this object, so they are
    /// destroyed with it.
    /// </summary>
    void EnsureLights(Camera camera) {
        for (int i = 0; i < lights.Length; i++) {
            if (lights[i] == null) {
                GameObject lightObject = new GameObject(i == 0 ? "Zombie Spotlight Left" : "Zombie Spotlight Right");
                lightObject.transform.SetParent(transform, false);
                lightObject.transform.rotation = camera.transform.rotation;
                Light light = lightObject.AddComponent<Light>();
                light.type = LightType.Spot;
                light.spotAngle = 34f;
                light.intensity = 1.5f;
                light.range = 40f;
                light.color = new Color(1f, 0.95f, 0.85f);
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.ForcePixel;
                lights[i] = light;
            }
        }
    }

    void SetLightsEnabled(bool enabled) {
        foreach (Light light in lights) {
            if (light != null) {
                light.enabled = enabled;
            }
        }
    }

    /// <summary>
    /// The lights go dark when this component is disabled; the next unpaused LateUpdate turns them
    /// back on.
    /// </summary>
    void OnDisable() {
        SetLightsEnabled(false);
    }
}

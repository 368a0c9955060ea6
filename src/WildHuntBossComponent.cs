/*
 * Drives a networked boss creature. On spawn it hides the host character's own meshes and
 * particles, hangs a costume of mesh parts on skeleton bones, and fixes health and damage from
 * world progress keys, storing them in the creature's ZDO so later loads and other peers read the
 * same values. Each frame the owning peer checks for daylight and fires revolver rounds and katana
 * dashes at the AI's target. Shots go to all peers through an RPC, and each peer spawns its own
 * bullet, sound and flash. LateUpdate then overrides the animated pose on every peer, bending the
 * right arm toward the last aim point and placing the revolver and katana by hand.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace BangBangMod
{
    /// <summary>
    /// Expects Humanoid, MonsterAI and ZNetView on the same object. Each is null-checked, and
    /// without a valid ZNetView the shooting and health paths run locally only.
    /// </summary>
    public class WildHuntBossComponent : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances. An entry is added once in Awake, guarded by Contains, and
        /// removed in OnDestroy, so the list can hold dead or inactive bosses until they are
        /// destroyed.
        /// </summary>
        public static readonly List<WildHuntBossComponent> ActiveInstances = new List<WildHuntBossComponent>();
        private Humanoid m_humanoid;
        private MonsterAI m_ai;
        private ZNetView m_nview;

        /// <summary>
        /// Seconds until the next revolver shot. It only counts down while there is a live target,
        /// so the first shot comes at least 1.6 s after a target is acquired.
        /// </summary>
        private float m_revolverFireTimer = 1.6f;
        /// <summary>
        /// Seconds until a katana dash is allowed. The first wait is 6 s, and each dash resets it
        /// to 8 s.
        /// </summary>
        private float m_dashCooldownTimer = 6.0f;
        /// <summary>
        /// One-shot guards, so the rig and the stat scaling each run only once even if they are
        /// called again.
        /// </summary>
        private bool m_visualsAttached;
        private bool m_statsScaled;
        /// <summary>
        /// Scales both revolver and katana damage. The computed value is floored at 0.5, but a
        /// saved ZDO value above 0.1 is taken as it is.
        /// </summary>
        private float m_damageMultiplier = 1.0f;
        private int m_bossTier = 1;

        /// <summary>
        /// Seconds until the next daylight check, which repeats every 1.5 s on the owner.
        /// </summary>
        private float m_dawnCheckTimer = 1.5f;

        /// <summary>
        /// Bones cached by the rig setup for LateUpdate and the muzzle fallback. Any of them may be
        /// null when the skeleton has no match, and every use checks for that.
        /// </summary>
        private Transform m_hipsBone;
        private Transform m_spineBone;
        private Transform m_rUpperArmBone;
        private Transform m_rForeArmBone;
        private Transform m_rHandBone;
        private Transform m_lForeArmBone;
        private Transform m_lHandBone;
        /// <summary>
        /// Props and the waist band that LateUpdate re-places every frame. Each is null when its
        /// bone or mesh was absent at setup.
        /// </summary>
        private Transform m_revolverTransform;
        private Transform m_katanaTransform;
        private Transform m_waistBridgeTransform;
        /// <summary>
        /// Counts every revolver trigger pull made in Update, and every third pull becomes a burst.
        /// </summary>
        private int m_shotCounter;
        /// <summary>
        /// While this is above zero, LateUpdate holds the right arm and revolver on
        /// m_aimTargetWorldPos. Each shot sets it to 0.65 s, and Update counts it down on every
        /// peer, owner or not.
        /// </summary>
        private float m_aimPoseHoldTimer;
        private Vector3 m_aimTargetWorldPos;

        /// <summary>
        /// True only while the Humanoid exists, is not dead and the object is active in the
        /// hierarchy. Use it to filter entries in ActiveInstances.
        /// </summary>
        public bool IsAliveAndActive => m_humanoid != null && !m_humanoid.IsDead() && gameObject.activeInHierarchy;
        public float CurrentDamageMultiplier => m_damageMultiplier;

        /// <summary>
        /// Caches components and joins the static registry. The fire RPC handler is registered only
        /// when the view is already valid at this point.
        /// </summary>
        private void Awake()
        {
            m_humanoid = GetComponent<Humanoid>();
            m_ai = GetComponent<MonsterAI>();
            m_nview = GetComponent<ZNetView>();
            if (!ActiveInstances.Contains(this))
            {
                ActiveInstances.Add(this);
            }

            if (m_nview != null && m_nview.IsValid())
            {
                // The handler receives the muzzle position and a direction vector whose length
                // carries the damage scale.
                m_nview.Register<Vector3, Vector3>("RPC_WildHuntFireBullet", RPC_WildHuntFireBullet);
            }
        }

        /// <summary>
        /// Builds the costume first, then fixes the stats. Daytime despawn in the AI is turned off,
        /// and Update's own dawn check handles leaving instead, with its smoke effect and raid
        /// notification.
        /// </summary>
        private void Start()
        {
            AttachFull3DCostumeRig();
            ApplyBossProgressionScaling();
            if (m_ai != null)
            {
                m_ai.SetDespawnInDay(false);
                m_ai.SetHuntPlayer(true);
            }
        }

        private void OnDestroy()
        {
            ActiveInstances.Remove(this);
        }

        /// <summary>
        /// Builds the visual costume once. If the shared material is absent, it returns before
        /// hiding anything, so the host model stays visible. Otherwise the host's skinned meshes
        /// and particle objects are switched off, and each part is added only when both its bone
        /// and its mesh exist.
        /// </summary>
        private void AttachFull3DCostumeRig()
        {
            if (m_visualsAttached) return;
            m_visualsAttached = true;

            WildHuntAssets.Ensure3DAssetsLoaded(null);
            Material pbr = WildHuntAssets.BossPbrMaterial;
            if (pbr == null) return;

            // Disable the donor's default models so only the custom 3D parts show
            SkinnedMeshRenderer[] skinnedRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The true argument includes inactive children, so renderers and particles under
            // disabled objects are switched off too.
            for (int i = 0; i < skinnedRenderers.Length; i++)
            {
                if (skinnedRenderers[i] != null) skinnedRenderers[i].enabled = false;
            }
            ParticleSystem[] donorParticles = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < donorParticles.Length; i++)
            {
                if (donorParticles[i] != null) donorParticles[i].gameObject.SetActive(false);
            }

            // The animator may be null or non-humanoid. In that case FindRigBone falls back to
            // searching transform names.
            Animator animator = GetComponentInChildren<Animator>(true);

            // Explicitly resolve true Mixamo skeletal bones via Unity Humanoid mapping (respects bind-pose orientation and spacing)
            Transform hips = FindRigBone(animator, HumanBodyBones.Hips,      new string[]{"Hips", "Pelvis", "root"});
            Transform spine = FindRigBone(animator, HumanBodyBones.Spine,     new string[]{"Spine1", "Spine", "Spine2", "Chest"});
            Transform head = FindRigBone(animator, HumanBodyBones.Head,      new string[]{"Head", "head"});
            
            Transform lArm = FindRigBone(animator, HumanBodyBones.LeftUpperArm,  new string[]{"LeftArm", "L_UpperArm", "LeftUpperArm"});
            Transform lFore = FindRigBone(animator, HumanBodyBones.LeftLowerArm,  new string[]{"LeftForeArm", "L_ForeArm", "LeftLowerArm"});
            Transform lHand = FindRigBone(animator, HumanBodyBones.LeftHand,      new string[]{"LeftHand", "L_Hand"});
            
            Transform rArm = FindRigBone(animator, HumanBodyBones.RightUpperArm, new string[]{"RightArm", "R_UpperArm", "RightUpperArm"});
            Transform rFore = FindRigBone(animator, HumanBodyBones.RightLowerArm, new string[]{"RightForeArm", "R_ForeArm", "RightLowerArm"});
            Transform rHand = FindRigBone(animator, HumanBodyBones.RightHand,     new string[]{"RightHand", "R_Hand"});
            
            Transform lCalf = FindRigBone(animator, HumanBodyBones.LeftLowerLeg,  new string[]{"LeftLeg", "L_Calf", "LeftLowerLeg"});
            Transform rCalf = FindRigBone(animator, HumanBodyBones.RightLowerLeg, new string[]{"RightLeg", "R_Calf", "RightLowerLeg"});

            // Only these bones are kept in fields. Head and calves are used just for placement
            // during this setup.
            m_hipsBone = hips;
            m_spineBone = spine;
            m_rUpperArmBone = rArm;
            m_rForeArmBone = rFore;
            m_rHandBone = rHand;
            m_lForeArmBone = lFore;
            m_lHandBone = lHand;

            // 1. Attach layered continuous dark charcoal trench coat shell to Hips and Spine
            if (hips != null && WildHuntAssets.TrenchSkirtMesh != null)
            {
                // The skirt sits 0.14 m above the hips in character space, sized to 1.2 world
                // units.
                AttachWorldSizedPart(hips, "WildHunt_CoatSkirt", WildHuntAssets.TrenchSkirtMesh, pbr, new Vector3(0, 0.14f, 0), Quaternion.identity, 1.2f);

                // Hide the character's default white long-sleeved base shirt under the wide jacket hem by attaching an oversized dark waist belt / cinched banding
                GameObject waistBridge = AttachWorldSizedPart(hips, "WildHunt_WaistUnderBridge", WildHuntAssets.TrenchSleeveMesh, pbr, new Vector3(0, 0.05f, 0), Quaternion.identity, 1.0f);
                // The band reuses the sleeve mesh. It is kept in a field because LateUpdate
                // re-places and restretches it between hips and spine every frame, replacing the
                // scale set here.
                if (waistBridge != null) m_waistBridgeTransform = waistBridge.transform;
            }

            if (spine != null && WildHuntAssets.TrenchTorsoMesh != null)
            {
                // Low bust hem dynamically calculated via Lerp to 56% between belt hips and neck to strictly expose the Red Tie and Dress Shirt
                float bustY = -0.06f; 
                if (hips != null && head != null)
                {
                    // Puts the torso hem at 56% of the world height from hips to head, measured
                    // relative to the spine. Example: hips at y 1.0, head at 1.7 and spine at 1.2
                    // give 1.392 − 1.2 = 0.192 m. Without both hips and head it keeps −0.06 m.
                    bustY = Mathf.Lerp(hips.position.y, head.position.y, 0.56f) - spine.position.y;
                }
                // The torso part uses the offset computed above, sized to 1.22 world units.
                AttachWorldSizedPart(spine, "WildHunt_CoatTorso", WildHuntAssets.TrenchTorsoMesh, pbr, new Vector3(0, bustY, 0), Quaternion.identity, 1.22f);
            }

            // 2. Camouflage Deer Skull Mask on Head (Positioned higher up the nose bridge)
            if (head != null && WildHuntAssets.DeerHeadMesh != null)
            {
                // Move the mask higher up so it camouflages the character's face while leaving chin/neck/mouth exposed
                AttachWorldSizedPart(head, "WildHunt_DeerHead", WildHuntAssets.DeerHeadMesh, pbr, new Vector3(0f, -0.05f, 0.02f), Quaternion.identity, 1.24f);
            }

            // 3. Attach each limb sleeve as an independent perfectly sized segment (Upper and Lower separate!)
            // Left Arm: Upper = LeftArm, Lower = LeftForeArm
            AttachLimbSegment(lArm, lFore, "WildHunt_Sleeve_LU", WildHuntAssets.TrenchSleeveMesh, pbr, 1.18f);
            // Each sleeve runs from its bone toward the next one down the chain. If the child bone
            // is absent, the sleeve points down the character instead. An absent start bone or
            // mesh skips the sleeve inside AttachLimbSegment.
            AttachLimbSegment(lFore, lHand, "WildHunt_Sleeve_LF", WildHuntAssets.TrenchSleeveMesh, pbr, 1.15f);
            
            // Right Arm: Upper = RightArm, Lower = RightForeArm
            AttachLimbSegment(rArm, rFore, "WildHunt_Sleeve_RU", WildHuntAssets.TrenchSleeveMesh, pbr, 1.18f);
            AttachLimbSegment(rFore, rHand, "WildHunt_Sleeve_RF", WildHuntAssets.TrenchSleeveMesh, pbr, 1.15f);

            // 3b. Gloves + Boots on Hands and Feet
            if (lHand != null && WildHuntAssets.BlackGloveMesh != null)
            {
                // A null end bone makes gloves and boots hang along the character's down axis
                // rather than follow a bone direction.
                AttachLimbSegment(lHand, null, "WildHunt_LeftGlove", WildHuntAssets.BlackGloveMesh, pbr, 1.15f);
            }
            if (rHand != null && WildHuntAssets.BlackGloveMesh != null)
            {
                AttachLimbSegment(rHand, null, "WildHunt_RightGlove", WildHuntAssets.BlackGloveMesh, pbr, 1.15f);
            }
            if (lCalf != null && WildHuntAssets.DarkBootMesh != null)
            {
                AttachLimbSegment(lCalf, null, "WildHunt_LeftBoot", WildHuntAssets.DarkBootMesh, pbr, 1.15f);
            }
            if (rCalf != null && WildHuntAssets.DarkBootMesh != null)
            {
                AttachLimbSegment(rCalf, null, "WildHunt_RightBoot", WildHuntAssets.DarkBootMesh, pbr, 1.15f);
            }

            // 4. Attach Chrome Revolver to Right Hand (Exact grip center)
            if (rHand != null && WildHuntAssets.ChromeRevolverMesh != null)
            {
                // Kept because LateUpdate re-places the gun every frame and
                // FireSingleRevolverRoundAt reads the muzzle point from it.
                GameObject pistol = AttachWorldSizedPart(rHand, "WildHunt_RightHandRevolver", WildHuntAssets.ChromeRevolverMesh, pbr, Vector3.zero, Quaternion.identity, 1.26f);
                if (pistol != null) m_revolverTransform = pistol.transform;
            }

            // 5. Attach Glowing Blue Katana sword stored on LEFT HAND
            if (lHand != null && WildHuntAssets.SamuraiKatanaMesh != null)
            {
                // Kept because LateUpdate re-orients the katana against the left hand every frame.
                GameObject swordObj = AttachWorldSizedPart(lHand, "WildHunt_LeftHandKatana", WildHuntAssets.SamuraiKatanaMesh, pbr, Vector3.zero, Quaternion.identity, 1.18f);
                if (swordObj != null) m_katanaTransform = swordObj.transform;
            }

            // 6. Apocalyptic night-aura lights
            if (spine != null)
            {
                // Parented to the spine so the glow follows the torso. Shadows are off.
                GameObject auraGo = new GameObject("WildHunt_NightAuraLight");
                auraGo.transform.SetParent(spine, false);
                auraGo.transform.localPosition = Vector3.zero;
                Light auraLight = auraGo.AddComponent<Light>();
                auraLight.type = LightType.Point;
                auraLight.color = new Color(1.0f, 0.55f, 0.28f, 1.0f); // Warm glow
                auraLight.range = 4.5f;
                auraLight.intensity = 0.75f;
                auraLight.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Resolves a bone in three passes: the Animator's humanoid mapping when available, then an
        /// exact case-insensitive name match, then a substring match. In both name passes the order
        /// of the fallback list wins over hierarchy order, so the first name that matches anywhere
        /// is used. In the last pass a short name such as root can match a longer transform name.
        /// Returns null when every pass fails.
        /// </summary>
        private Transform FindRigBone(Animator anim, HumanBodyBones humanBone, string[] nameFallbacks)
        {
            if (anim != null && anim.isHuman)
            {
                Transform t = anim.GetBoneTransform(humanBone);
                if (t != null) return t;
            }
            // Gathers the whole hierarchy, inactive transforms included, on every call.
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < nameFallbacks.Length; i++)
            {
                string target = nameFallbacks[i].ToLowerInvariant();
                for (int j = 0; j < all.Length; j++)
                {
                    if (all[j] != null && all[j].name.ToLowerInvariant() == target) return all[j];
                }
            }
            for (int i = 0; i < nameFallbacks.Length; i++)
            {
                string target = nameFallbacks[i].ToLowerInvariant();
                for (int j = 0; j < all.Length; j++)
                {
                    if (all[j] != null && all[j].name.ToLowerInvariant().Contains(target)) return all[j];
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a child of the bone with a mesh and one material, placed and sized in world
        /// terms whatever the bone's rotation and scale. The offset and rotation are applied in the
        /// character root's frame, so +y is the character's up even on a tilted bone. Returns the
        /// new object, or null when the bone or mesh is null.
        /// </summary>
        private GameObject AttachWorldSizedPart(Transform bone, string partName, Mesh mesh, Material mat,
                                               Vector3 worldMeterOffset, Quaternion rotInCharacterSpace, float worldMeterScale)
        {
            if (bone == null || mesh == null) return null;

            GameObject go = new GameObject(partName);
            go.layer = this.gameObject.layer;
            go.transform.SetParent(bone, false);

            // Setting the world rotation and position after parenting makes Unity store the local
            // values needed. The part takes the root's orientation at the moment of attachment and
            // then moves with the bone.
            go.transform.rotation = base.transform.rotation * rotInCharacterSpace;
            go.transform.position = bone.position + (base.transform.rotation * worldMeterOffset);

            // Absolute world-meter uniform scaling (inversely compensating bone scale)
            float boneScaleMag = bone.lossyScale.magnitude / 1.7320508f;
            // The magnitude of a uniform lossy scale s is s√3, so dividing by 1.7320508 gives s
            // back. Example: a bone with lossy scale 0.01 gives 0.01, so worldMeterScale 1.2
            // becomes local scale 120 and the part renders at 1.2 world units. A near-zero value
            // falls back to 1 so the division cannot blow up.
            if (boneScaleMag < 1e-05f) boneScaleMag = 1.0f;
            go.transform.localScale = Vector3.one * (worldMeterScale / boneScaleMag);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new Material[] { mat };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            return go;
        }

        /// <summary>
        /// Works like AttachWorldSizedPart but turns the part's local up axis along
        /// startBone→endBone. It returns nothing and keeps no reference, so these parts only ever
        /// move by following their parent bone.
        /// </summary>
        private void AttachLimbSegment(Transform startBone, Transform endBone, string partName, Mesh mesh, Material mat, float worldMeterScale)
        {
            if (startBone == null || mesh == null) return;

            GameObject go = new GameObject(partName);
            go.layer = this.gameObject.layer;
            go.transform.SetParent(startBone, false);
            go.transform.position = startBone.position;

            if (endBone != null)
            {
                Vector3 boneDir = (endBone.position - startBone.position);
                // 0.0004 is 0.02 m squared. Bones closer than that give no usable direction, so
                // the part points down the character like an unpaired part.
                if (boneDir.sqrMagnitude > 0.0004f)
                {
                    // Turn the part's up axis onto the bone direction
                    Vector3 targetDir = boneDir.normalized;
                    go.transform.rotation = Quaternion.FromToRotation(Vector3.up, targetDir);
                }
                else
                {
                    go.transform.rotation = Quaternion.FromToRotation(Vector3.up, -base.transform.up);
                }
            }
            else
            {
                go.transform.rotation = Quaternion.FromToRotation(Vector3.up, -base.transform.up);
            }

            // Uses the same bone-scale compensation as AttachWorldSizedPart, based on the start
            // bone.
            float boneScaleMag = startBone.lossyScale.magnitude / 1.7320508f;
            if (boneScaleMag < 1e-05f) boneScaleMag = 1.0f;
            go.transform.localScale = Vector3.one * (worldMeterScale / boneScaleMag);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new Material[] { mat };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        // -----------------------------------------------------------------------------
        // PROGRESSION & DAWN IMMUNITY
        // -----------------------------------------------------------------------------
        public static void CalculateProgressionTier(out int tierIndex, out float hpTarget, out float dmgMult)
        {
            // Picks the highest tier whose global key is set, checking from the latest boss
            // downward, so a later key wins whatever earlier keys hold. With no ZoneSystem the
            // tier stays 1.
            tierIndex = 1;
            if (ZoneSystem.instance != null)
            {
                if (ZoneSystem.instance.GetGlobalKey("defeated_fader")) tierIndex = 7;
                else if (ZoneSystem.instance.GetGlobalKey("defeated_queen")) tierIndex = 6;
                else if (ZoneSystem.instance.GetGlobalKey("defeated_goblinking")) tierIndex = 5;
                else if (ZoneSystem.instance.GetGlobalKey("defeated_dragon")) tierIndex = 4;
                else if (ZoneSystem.instance.GetGlobalKey("defeated_bonemass")) tierIndex = 3;
                else if (ZoneSystem.instance.GetGlobalKey("defeated_gdking")) tierIndex = 2;
                else tierIndex = 1;
            }

            // Both tables are indexed by tier, and index 0 is never read because the index is
            // clamped to 1–7. Example: tier 3 with base health 1000 and a scale of 1 gives 3350
            // health and a 2.15 damage multiplier. The scale setting multiplies both health and
            // damage.
            float baseHP = BangBangPlugin.BaseBossHealth.Value;
            float[] hpMults = { 1.0f, 1.0f, 2.0f, 3.35f, 5.10f, 7.5f, 10.5f, 14.50f };
            float[] dmgMults = { 1.0f, 1.0f, 1.55f, 2.15f, 2.85f, 3.65f, 4.60f, 5.75f };

            int safeIdx = Mathf.Clamp(tierIndex, 1, 7);
            hpTarget = baseHP * hpMults[safeIdx] * BangBangPlugin.ProgressionMultiplierScale.Value;
            dmgMult = dmgMults[safeIdx] * BangBangPlugin.ProgressionMultiplierScale.Value;
        }

        /// <summary>
        /// Runs once and has three paths. A ZDO that already holds a scaled max health above 1
        /// wins, so reloads and other peers use the values fixed at first spawn, and only max
        /// health is set. Otherwise only the owner computes, stores and applies full health.
        /// Without a valid view, the values are applied locally. A non-owner with no saved value
        /// leaves health unchanged.
        /// </summary>
        private void ApplyBossProgressionScaling()
        {
            if (m_statsScaled || m_humanoid == null) return;
            m_statsScaled = true;

            CalculateProgressionTier(out int tier, out float hpTarget, out float dmgMult);
            m_bossTier = tier;
            // The 0.5 floor keeps a very small scale setting from almost removing damage.
            m_damageMultiplier = Mathf.Max(0.5f, dmgMult);

            if (m_nview != null && m_nview.IsValid())
            {
                ZDO zdo = m_nview.GetZDO();
                if (zdo != null)
                {
                    float savedMaxHP = zdo.GetFloat("WildHunt_ScaledMaxHP", 0f);
                    float savedDmgMult = zdo.GetFloat("WildHunt_DmgMult", 0f);
                    if (savedMaxHP > 1.0f)
                    {
                        // A saved multiplier at or below 0.1 counts as unset, so the freshly
                        // computed one is kept.
                        m_damageMultiplier = (savedDmgMult > 0.1f) ? savedDmgMult : m_damageMultiplier;
                        m_humanoid.SetMaxHealth(savedMaxHP);
                        return;
                    }
                    else if (m_nview.IsOwner())
                    {
                        zdo.Set("WildHunt_ScaledMaxHP", hpTarget);
                        zdo.Set("WildHunt_DmgMult", m_damageMultiplier);
                        m_humanoid.SetMaxHealth(hpTarget);
                        m_humanoid.SetHealth(hpTarget);
                    }
                }
            }
            else
            {
                m_humanoid.SetMaxHealth(hpTarget);
                m_humanoid.SetHealth(hpTarget);
            }

            if (BangBangPlugin.ModLogger != null)
            {
                BangBangPlugin.ModLogger.LogInfo($"[WildHuntBoss] Spawned Tier {m_bossTier} Boss: MaxHP={hpTarget:F0}, DamageMult={m_damageMultiplier:F2}x");
            }
        }

        /// <summary>
        /// Non-owners only count down the aim-pose timer and return. The owner then runs the dawn
        /// check every 1.5 s and, when there is a live target, the revolver and dash timers.
        /// Vanishing returns at once because the object is being destroyed.
        /// </summary>
        private void Update()
        {
            if (m_humanoid == null || m_humanoid.IsDead()) return;

            float dt = Time.deltaTime;
            if (m_aimPoseHoldTimer > 0f) m_aimPoseHoldTimer -= dt;

            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;

            m_dawnCheckTimer -= dt;
            if (m_dawnCheckTimer <= 0f)
            {
                m_dawnCheckTimer = 1.5f;
                // A ZDO flag lets a boss stay through daylight. GetZDO is called directly here
                // once the view is valid.
                bool ignoreDaylight = (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("WildHunt_IgnoreDaylight", false));
                if (!ignoreDaylight && EnvMan.instance != null && EnvMan.IsDaylight())
                {
                    VanishIntoMorningMist();
                    return;
                }
            }

            if (m_ai == null) return;
            Character target = m_ai.GetTargetCreature();
            if (target == null || target.IsDead()) return;

            float dist = Vector3.Distance(transform.position, target.transform.position);

            // Revolver shooting (burst fire + single rounds)
            m_revolverFireTimer -= dt;
            // Fires only between 3.4 and 36 m. Outside this band the timer keeps falling below
            // zero, so a shot comes on the first frame the target re-enters the band.
            if (m_revolverFireTimer <= 0f && dist >= 3.4f && dist <= 36.0f)
            {
                m_shotCounter++;
                // Example: pulls 1 and 2 are single rounds at full scale, each followed by a 2.1 s
                // wait. Pull 3 is a burst of three 0.8-scale rounds 0.22 s apart, followed by 3.2
                // s, which includes the 0.44 s the burst itself takes.
                bool isBurstShot = (m_shotCounter % 3 == 0);
                m_revolverFireTimer = isBurstShot ? 3.2f : 2.1f;

                if (isBurstShot)
                {
                    StartCoroutine(FireRevolverBurstCoroutine(target, 3, 0.22f));
                }
                else
                {
                    FireSingleRevolverRoundAt(target, 1.0f);
                }
            }

            m_dashCooldownTimer -= dt;
            // Dashes only at 5–11.5 m, and only when the aim pose has 0.1 s or less left, so a
            // dash waits for the owner's own shot pose to nearly end. Outside these conditions the
            // dash stays armed.
            if (m_dashCooldownTimer <= 0f && dist >= 5.0f && dist <= 11.5f && m_aimPoseHoldTimer <= 0.1f)
            {
                m_dashCooldownTimer = 8.0f;
                PerformKatanaIaidoDash(target);
            }
        }

        /// <summary>
        /// Stops early if the boss or target dies between rounds, and there is no wait after the
        /// last round. It runs on this component, so destroying the boss ends it.
        /// </summary>
        private IEnumerator FireRevolverBurstCoroutine(Character target, int count, float interval)
        {
            for (int i = 0; i < count; i++)
            {
                if (m_humanoid == null || m_humanoid.IsDead() || target == null || target.IsDead()) break;
                FireSingleRevolverRoundAt(target, 0.8f);
                if (i + 1 < count) yield return new WaitForSeconds(interval);
            }
        }

        /// <summary>
        /// Turns the boss to face the target on the horizontal plane, picks a muzzle point, and
        /// adds random spread of up to 1.5° pitch and 1.8° yaw. It then broadcasts the shot, or
        /// spawns it locally when there is no valid view. The damage scale travels as the length of
        /// the direction vector, because rotation leaves that length unchanged and the RPC carries
        /// only two vectors.
        /// </summary>
        private void FireSingleRevolverRoundAt(Character target, float burstDmgScale)
        {
            if (target == null) return;

            Vector3 dirToTarget = (target.transform.position - base.transform.position);
            dirToTarget.y = 0f;
            // 0.04 is 0.2 m squared. A closer target leaves the facing unchanged, so LookRotation
            // never gets a near-zero vector.
            if (dirToTarget.sqrMagnitude > 0.04f)
            {
                base.transform.rotation = Quaternion.LookRotation(dirToTarget.normalized, Vector3.up);
            }

            m_aimTargetWorldPos = target.GetCenterPoint();
            m_aimPoseHoldTimer = 0.65f;

            // The muzzle is a fixed point on the revolver mesh, or else a point ahead of the hand
            // bone, or else a chest-height point in front of the root.
            Vector3 muzzlePos;
            if (m_revolverTransform != null)
            {
                muzzlePos = m_revolverTransform.TransformPoint(new Vector3(0, 0.068f, 0.35f));
            }
            else if (m_rHandBone != null)
            {
                muzzlePos = m_rHandBone.position + (base.transform.forward * 0.45f) + (Vector3.up * 0.1f);
            }
            else
            {
                muzzlePos = base.transform.position + (Vector3.up * 1.45f) + (base.transform.forward * 0.65f);
            }

            Vector3 trueDir = (m_aimTargetWorldPos - muzzlePos);
            // Falls back to the facing direction when the muzzle nearly touches the aim point.
            if (trueDir.sqrMagnitude < 0.05f) trueDir = base.transform.forward;
            trueDir.Normalize();
            Quaternion spreadRot = Quaternion.Euler(Random.Range(-1.5f, 1.5f), Random.Range(-1.8f, 1.8f), 0f);
            Vector3 spreadDir = spreadRot * trueDir;

            if (m_nview != null && m_nview.IsValid())
            {
                // Each peer that receives the RPC spawns its own sound, flash and bullet through
                // RPC_WildHuntFireBullet.
                m_nview.InvokeRPC(ZNetView.Everybody, "RPC_WildHuntFireBullet", muzzlePos, spreadDir * burstDmgScale);
            }
            else
            {
                // Fallback for single player testing without network rpc
                SpawnBulletAndGunshotLocal(muzzlePos, spreadDir, burstDmgScale);
            }
        }

        /// <summary>
        /// Splits the incoming vector back into a direction and a damage scale. Example: a burst
        /// round sent as a 0.8-long vector gives a scale of 0.8 and a unit direction. Lengths under
        /// 0.05 are treated as scale 1. The aim pose is pointed 12 m along the shot, so receiving
        /// peers turn the arm toward the actual firing line.
        /// </summary>
        private void RPC_WildHuntFireBullet(long sender, Vector3 muzzlePos, Vector3 dirScaled)
        {
            float magnitude = dirScaled.magnitude;
            if (magnitude < 0.05f) magnitude = 1.0f;
            Vector3 normalizedDir = dirScaled.normalized;

            // Drive aiming pose to track precise true firing vector rather than raw character root transform
            m_aimTargetWorldPos = muzzlePos + (normalizedDir * 12.0f);
            m_aimPoseHoldTimer = 0.65f;

            SpawnBulletAndGunshotLocal(muzzlePos, normalizedDir, magnitude);
        }

        /// <summary>
        /// Spawns a short-lived sound object and a muzzle-flash light, then the bullet at 64 m/s
        /// along dir. Damage is base revolver damage × scale × this boss's multiplier, for example
        /// 20 × 0.8 × 2.15 = 34.4. The last LaunchDirect argument is true only where this peer owns
        /// the boss or there is no valid view.
        /// </summary>
        private void SpawnBulletAndGunshotLocal(Vector3 muzzlePos, Vector3 dir, float burstDmgScale)
        {
            if (WildHuntAssets.RevolverBangClip != null)
            {
                // Play ultra-loud BANG gunshot sound
                GameObject sfxGo = new GameObject("WildHunt_GunshotSFX");
                sfxGo.transform.position = muzzlePos;
                AudioSource gunAudio = sfxGo.AddComponent<AudioSource>();
                gunAudio.clip = WildHuntAssets.RevolverBangClip;
                gunAudio.spatialBlend = 0.30f; // 70% direct volume over distance
                gunAudio.minDistance = 18.0f;
                gunAudio.maxDistance = 120.0f;
                gunAudio.volume = 1.0f;
                gunAudio.pitch = Random.Range(0.95f, 1.06f);
                gunAudio.Play();
                // The sound object is removed after 1.1 s, which also ends any clip still playing.
                UnityEngine.Object.Destroy(sfxGo, 1.1f);
            }

            // Warm muzzle flash burst
            GameObject flashGo = new GameObject("WildHunt_MuzzleFlash");
            flashGo.transform.position = muzzlePos;
            Light flashLight = flashGo.AddComponent<Light>();
            flashLight.type = LightType.Point;
            flashLight.color = new Color(1.0f, 0.78f, 0.32f, 1.0f);
            flashLight.range = 9.5f;
            flashLight.intensity = 5.0f;
            flashLight.shadows = LightShadows.None;
            // The flash light lasts 0.09 s, only a few frames.
            UnityEngine.Object.Destroy(flashGo, 0.09f);

            // Spawn live damage projectile
            GameObject bulletGo = new GameObject("WildHunt_LiveBullet");
            bulletGo.transform.position = muzzlePos;
            bulletGo.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

            float dmg = BangBangPlugin.BaseRevolverDamage.Value * burstDmgScale * m_damageMultiplier;
            bool isOwnerOrSinglePlayer = (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner());
            RevolverBulletProjectile proj = bulletGo.AddComponent<RevolverBulletProjectile>();
            proj.LaunchDirect(m_humanoid, dir * 64.0f, dmg, isOwnerOrSinglePlayer);
        }

        /// <summary>
        /// Runs on every peer after the Animator has posed the skeleton for this frame, so the
        /// writes here override the animated pose until the next frame. The arm is bent before the
        /// revolver is placed, so the gun follows the adjusted hand.
        /// </summary>
        private void LateUpdate()
        {
            if (m_humanoid == null || m_humanoid.IsDead()) return;

            // 1. Procedural waist banding stretch
            if (m_waistBridgeTransform != null && m_hipsBone != null && m_spineBone != null)
            {
                Vector3 spineVec = (m_spineBone.position - m_hipsBone.position);
                float trueHipGap = spineVec.magnitude;
                // The band sits 4 cm below the hips along the character's up axis, and its up axis
                // is tilted to follow hips→spine.
                m_waistBridgeTransform.position = m_hipsBone.position - (base.transform.up * 0.04f);
                if (trueHipGap > 0.01f)
                {
                    m_waistBridgeTransform.rotation = Quaternion.LookRotation(base.transform.forward, spineVec.normalized);
                }
                float boneScale = m_hipsBone.lossyScale.magnitude / 1.7320508f;
                if (boneScale < 1e-05f) boneScale = 1.0f;
                // Dividing by bone scale turns these into world sizes. Height example: a 0.2 m hip
                // gap gives 0.34 / 0.28 ≈ 1.21, raised to the 1.35 floor; a 0.3 m gap gives about
                // 1.57. Depth is 76% of the width.
                float cylWidth = 2.45f / boneScale;
                float cylHeight = (Mathf.Max(1.35f, (trueHipGap + 0.14f) / 0.28f)) / boneScale;
                m_waistBridgeTransform.localScale = new Vector3(cylWidth, cylHeight, cylWidth * 0.76f);
            }

            // 2. Procedural firing-arm aiming overlay using 2-bone analytical IK + direct revolver rendering
            if (m_aimPoseHoldTimer > 0f && m_rUpperArmBone != null && m_rForeArmBone != null && m_rHandBone != null)
            {
                // Phase A: Angle Right Shoulder + Forearm to target (flicking forward then recoiling back down)
                Vector3 toTarget = (m_aimTargetWorldPos - m_rUpperArmBone.position);
                // Each bone is turned so its current direction points at the target. The upper arm
                // turns first, and the forearm direction is read after that turn has moved it.
                if (toTarget.sqrMagnitude > 0.05f)
                {
                    toTarget.Normalize();

                    // Shoulder adjustment
                    Vector3 shoulderToElbowDir = (m_rForeArmBone.position - m_rUpperArmBone.position).normalized;
                    if (shoulderToElbowDir.sqrMagnitude > 0.01f)
                    {
                        // The world-space turn is applied before the animated rotation, adding to
                        // it rather than replacing it.
                        m_rUpperArmBone.rotation = Quaternion.FromToRotation(shoulderToElbowDir, toTarget) * m_rUpperArmBone.rotation;
                    }

                    // Forearm adjustment
                    Vector3 elbowToHandDir = (m_rHandBone.position - m_rForeArmBone.position).normalized;
                    if (elbowToHandDir.sqrMagnitude > 0.01f)
                    {
                        m_rForeArmBone.rotation = Quaternion.FromToRotation(elbowToHandDir, toTarget) * m_rForeArmBone.rotation;
                    }
                }
            }

            // Phase B: Place the revolver at the hand bone
            if (m_revolverTransform != null && m_rHandBone != null)
            {
                Vector3 gripForward;
                Vector3 recoilVec = (m_aimTargetWorldPos - m_rHandBone.position);
                // The grip direction has three cases: toward the aim point while a shot pose is
                // held, a lowered blend of the forearm direction when idle, and the root's forward
                // when the forearm bone is absent or too short.
                if (m_aimPoseHoldTimer > 0f && recoilVec.sqrMagnitude > 0.1f)
                {
                    gripForward = recoilVec.normalized;
                }
                else if (m_rForeArmBone != null && (m_rHandBone.position - m_rForeArmBone.position).sqrMagnitude > 0.0004f)
                {
                    // Relaxed hold: forearm direction blended toward a slightly lowered forward aim
                    Vector3 forearmDir = (m_rHandBone.position - m_rForeArmBone.position).normalized;
                    gripForward = Vector3.Slerp(forearmDir, (base.transform.forward + Vector3.down * 0.15f).normalized, 0.45f).normalized;
                }
                else
                {
                    gripForward = base.transform.forward;
                }

                Vector3 gripUp = Vector3.up;
                // LookRotation is unstable when forward is nearly parallel to up. Above |dot|
                // 0.92, about 23° from vertical, the back direction serves as up.
                if (Mathf.Abs(Vector3.Dot(gripForward, gripUp)) > 0.92f) gripUp = -base.transform.forward;

                // The gun is pushed 6 cm forward from the hand bone along the grip.
                m_revolverTransform.position = m_rHandBone.position + gripForward * 0.06f;
                m_revolverTransform.rotation = Quaternion.LookRotation(gripForward, gripUp);
            }

            // 3. Katana procedural hang: sits guard-down against torso with sharp edge pointing DOWN (Guard mode)
            if (m_katanaTransform != null && m_lHandBone != null)
            {
                // This default tilt up, forward and right is used when the left forearm is absent
                // or too short.
                Vector3 swordUp = (base.transform.up * 0.72f + base.transform.forward * 0.48f + base.transform.right * 0.35f).normalized;
                if (m_lForeArmBone != null)
                {
                    Vector3 lForearmVec = (m_lHandBone.position - m_lForeArmBone.position);
                    if (lForearmVec.sqrMagnitude > 0.0004f)
                    {
                        Vector3 lForearmDir = lForearmVec.normalized;
                        // The cross of the forearm direction and the character's left gives a
                        // direction across the forearm. It is flipped to point upward, then
                        // blended 55% toward a fixed up, right and slightly back direction.
                        Vector3 tiltInward = Vector3.Cross(lForearmDir, -base.transform.right).normalized;
                        if (tiltInward.y < 0f) tiltInward = -tiltInward; // Force upward grip
                        swordUp = Vector3.Slerp(tiltInward, (base.transform.up * 0.78f + base.transform.right * 0.48f - base.transform.forward * 0.15f).normalized, 0.55f).normalized;
                    }
                }

                // Edge orientation: straight down (heavy gravity pull) so the blade plumb lines up with the vertical thigh sheath
                Vector3 sheathForward = base.transform.forward;
                // Removes the part of forward that lies along swordUp, leaving a perpendicular
                // forward for LookRotation. If forward is nearly along swordUp, the character's
                // right is used instead.
                Vector3 swordFwd = sheathForward - swordUp * Vector3.Dot(sheathForward, swordUp);
                if (swordFwd.sqrMagnitude < 0.01f) swordFwd = base.transform.right;
                swordFwd.Normalize();

                m_katanaTransform.position = m_lHandBone.position;
                m_katanaTransform.rotation = Quaternion.LookRotation(swordFwd, swordUp);
            }
        }

        /// <summary>
        /// Faces the target horizontally, plays the slash sound, and launches the body toward the
        /// target at 18 m/s plus 2.2 m/s upward. It then triggers a swing animation, draws a trail
        /// and checks for a hit 0.18 s later. Nothing happens if the target is within about 0.32 m
        /// horizontally.
        /// </summary>
        private void PerformKatanaIaidoDash(Character target)
        {
            Vector3 dashDir = (target.transform.position - transform.position);
            dashDir.y = 0f;
            if (dashDir.sqrMagnitude < 0.1f) return;

            Vector3 normalized = dashDir.normalized;
            transform.rotation = Quaternion.LookRotation(normalized, Vector3.up);

            // Slash sound at the start of the dash
            if (WildHuntAssets.KatanaSlashClip != null)
            {
                PlayLoudSlashSfx(transform.position + Vector3.up * 1.4f);
            }

            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Replaces the current velocity rather than adding to it.
                rb.linearVelocity = (normalized * 18.0f) + (Vector3.up * 2.2f);
            }
            ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
            if (zanim != null)
            {
                zanim.SetTrigger("swing_longsword1");
            }

            SpawnKatanaDashTrailVfx(transform.position + Vector3.up * 1.25f, target.transform.position + Vector3.up * 1.15f);
            
            StartCoroutine(DelayedDashSlashHit(target, 0.18f));
        }

        /// <summary>
        /// Static, so it can be called without a boss. It does nothing when the clip is absent, and
        /// the sound object is removed after 0.6 s.
        /// </summary>
        public static void PlayLoudSlashSfx(Vector3 pos)
        {
            if (WildHuntAssets.KatanaSlashClip == null) return;
            GameObject slashGo = new GameObject("WildHunt_KatanaSlashSFX");
            slashGo.transform.position = pos;
            AudioSource slashAudio = slashGo.AddComponent<AudioSource>();
            slashAudio.clip = WildHuntAssets.KatanaSlashClip;
            slashAudio.spatialBlend = 0.35f;
            slashAudio.minDistance = 12.0f;
            slashAudio.maxDistance = 65.0f;
            slashAudio.volume = 0.95f; // Ultra-loud cut sound level
            slashAudio.pitch = Random.Range(0.94f, 1.08f);
            slashAudio.Play();
            UnityEngine.Object.Destroy(slashGo, 0.6f);
        }

        /// <summary>
        /// Draws a two-point line from the boss's chest to the target that tapers and fades to
        /// transparent, then removes it after 0.28 s.
        /// </summary>
        private static void SpawnKatanaDashTrailVfx(Vector3 startPos, Vector3 endPos)
        {
            GameObject slashGo = new GameObject("WildHunt_KatanaIaidoSlashFx");
            slashGo.transform.position = startPos;

            LineRenderer lr = slashGo.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.SetPosition(0, startPos);
            lr.SetPosition(1, endPos);
            lr.startWidth = 0.28f;
            lr.endWidth = 0.04f;
            lr.material = WildHuntAssets.GetAdditiveFxMaterial();
            lr.startColor = new Color(0.90f, 0.95f, 1.0f, 0.92f);
            lr.endColor = new Color(0.55f, 0.75f, 1.0f, 0.0f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            UnityEngine.Object.Destroy(slashGo, 0.28f);
        }

        /// <summary>
        /// Update calls this at daylight on the owner only. It tells the raid manager the boss left
        /// without being killed, then destroys the object: through ZNetScene when the view is
        /// valid, or with Object.Destroy otherwise.
        /// </summary>
        public void VanishIntoMorningMist()
        {
            Vector3 vanishPos = transform.position + Vector3.up * 1.0f;
            if (WildHuntBossModule.VanillaSmokeDespawnEffects != null)
            {
                WildHuntBossModule.VanillaSmokeDespawnEffects.Create(vanishPos, Quaternion.identity, null, 1.5f);
            }

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_wildhunt_end");
            }

            WildHuntRaidManager.NotifyBossVanishedOrDied(killedByPlayer: false);
            if (m_nview != null && m_nview.IsValid())
            {
                ZNetScene.instance.Destroy(this.gameObject);
            }
            else
            {
                UnityEngine.Object.Destroy(this.gameObject);
            }
        }

        /// <summary>
        /// After the delay, the boss must still be alive and within 4.2 m of a living target, or
        /// the slash misses silently. Damage is slash only: base × 1.15 × multiplier, for example
        /// 30 × 1.15 × 2.85 ≈ 98.3. The hit is blockable and dodgeable with a push force of 38, and
        /// the hit effect spawns at the target's center.
        /// </summary>
        private IEnumerator DelayedDashSlashHit(Character target, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (m_humanoid == null || m_humanoid.IsDead() || target == null || target.IsDead()) yield break;

            float slashDist = Vector3.Distance(transform.position, target.transform.position);
            if (slashDist <= 4.2f)
            {
                HitData hitData = new HitData();
                hitData.m_damage.m_slash = BangBangPlugin.BaseKatanaSlashDamage.Value * 1.15f * m_damageMultiplier;
                hitData.m_point = target.GetCenterPoint();
                hitData.m_dir = (target.transform.position - transform.position).normalized;
                hitData.m_pushForce = 38.0f;
                hitData.m_blockable = true;
                hitData.m_dodgeable = true;
                hitData.SetAttacker(m_humanoid);
                target.Damage(hitData);

                if (WildHuntBossModule.VanillaHitEffects != null)
                {
                    WildHuntBossModule.VanillaHitEffects.Create(hitData.m_point, Quaternion.identity, null, 1f);
                }
            }
        }
    }
}

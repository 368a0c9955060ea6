/*
 * Moves a glowing bullet by hand each frame and finds its hits with sphere casts rather than a
 * rigidbody. LaunchDirect stores the shooter, velocity, damage and whether this copy applies
 * damage, then builds the tracer visuals. Each Update sweeps the stretch the bullet will cover
 * this frame and stops at the nearest enemy character or solid collider. If nothing is hit, it
 * advances and adds the step to the distance travelled. The object destroys itself on its first
 * hit or once that distance reaches the range limit.
 */
using System;
using UnityEngine;

namespace BangBangMod
{
    // =========================================================================
    // ФИЗИЧЕСКИЙ СВЕТЯЩИЙСЯ ПУЛЕВОЙ РАНТ-СНАРЯД (КАК ОСТРОЕ ОРУЖИЕ)
    // =========================================================================
    public class RevolverBulletProjectile : MonoBehaviour
    {
        /// <summary>
        /// Distance in metres after which the bullet removes itself. It is checked at the start of
        /// a frame, so the last step can carry it a little past the limit. At 100 m/s and 60 fps
        /// each step is about 1.67 m, so the limit is reached after 42 frames.
        /// </summary>
        private const float MaxBulletRange = 70f;

        private Character m_owner;
        private Vector3 m_vel;
        private float m_pierceDamage;
        /// <summary>
        /// When false, this copy still stops, shows impact effects and destroys itself, but applies
        /// no damage.
        /// </summary>
        private bool m_authoritativeDamage;
        private float m_traveled;
        private int m_hitMask;

        public void LaunchDirect(Character owner, Vector3 velocity, float pierceDamage, bool authoritativeDamage)
        {
            this.m_owner = owner;
            this.m_vel = velocity;
            this.m_pierceDamage = pierceDamage;
            this.m_authoritativeDamage = authoritativeDamage;

            // Layers the sphere cast tests against. Until this method runs the mask is zero, so
            // the cast finds nothing.
            this.m_hitMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character", "character_net", "character_ghost", "hitbox", "character_noenv");

            BuildBulletTracerVisual();
        }

        private void BuildBulletTracerVisual()
        {
            Material additiveMat = WildHuntAssets.GetAdditiveFxMaterial();

            // 1. ЕГО ВИЗУАЛЬНАЯ МОДЕЛЬ ЯРОСТИ - Вытянутый огненно-рыжий кристаллический луч
            GameObject boltCore = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's collider is removed so the visual neither blocks other physics nor
            // is caught by the bullet's own cast.
            Collider boltCollider = boltCore.GetComponent<Collider>();
            if (boltCollider != null) UnityEngine.Object.Destroy(boltCollider);

            boltCore.transform.SetParent(transform, false);
            // Stretched along local Z so the sphere reads as an elongated bolt.
            boltCore.transform.localScale = new Vector3(0.1f, 0.1f, 0.35f);

            MeshRenderer boltRend = boltCore.GetComponent<MeshRenderer>();
            if (boltRend != null)
            {
                boltRend.sharedMaterial = additiveMat;
                boltRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // 2. ОГНЕННЫЙ ХВОСТ ЯРОСТИ (TrailRenderer)
            TrailRenderer trail = this.gameObject.AddComponent<TrailRenderer>();
            // The trail lasts 0.11 s and tapers from 0.11 wide to nothing while fading to fully
            // transparent orange.
            trail.time = 0.11f;
            trail.startWidth = 0.11f;
            trail.endWidth = 0.0f;
            trail.material = additiveMat;
            trail.startColor = new Color(1.0f, 0.9f, 0.45f, 0.95f);
            trail.endColor = new Color(1.0f, 0.45f, 0.12f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // 3. ОТБРАСЫВАЕТ ТЁПЛЫЙ ЗОЛОТИСТЫЙ СВЕТ
            Light projLight = this.gameObject.AddComponent<Light>();
            projLight.type = LightType.Point;
            projLight.color = new Color(1.0f, 0.78f, 0.35f, 1.0f);
            projLight.range = 3.5f;
            projLight.intensity = 1.6f;
            projLight.shadows = LightShadows.None;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (this.m_traveled >= MaxBulletRange)
            {
                Destroy(this.gameObject);
                return;
            }

            Vector3 position = transform.position;
            Vector3 moveStep = m_vel * dt;
            float stepLen = moveStep.magnitude;

            // Skips the cast when almost no time passed or the velocity is zero, since a zero
            // direction cannot be swept.
            if (stepLen > 0.0001f)
            {
                // Radius 0.2 m. Triggers are reported so trigger colliders belonging to characters
                // can be hit; triggers with no Character above them are ignored below.
                RaycastHit[] hits = Physics.SphereCastAll(position, 0.2f, moveStep.normalized, stepLen, m_hitMask, QueryTriggerInteraction.Collide);
                if (hits != null && hits.Length > 0)
                {
                    // SphereCastAll returns hits in no set order, so they are sorted nearest first
                    // and the loop acts on the first valid one.
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

                    for (int r = 0; r < hits.Length; r++)
                    {
                        Collider col = hits[r].collider;
                        if (col == null) continue;

                        Character targetChar = col.GetComponentInParent<Character>();
                        // The owner and anything BaseAI.IsEnemy calls non-hostile to it are passed
                        // through. With no owner only the identity check runs, so every character
                        // counts as a target.
                        if (targetChar != null)
                        {
                            // Никогда не попадает по союзникам или себе
                            if (targetChar == m_owner || (m_owner != null && !BaseAI.IsEnemy(m_owner, targetChar)))
                            {
                                continue;
                            }

                            if (this.m_authoritativeDamage)
                            {
                                HitData hit = new HitData();
                                hit.m_damage.m_pierce = this.m_pierceDamage;
                                hit.m_point = hits[r].point;
                                hit.m_dir = m_vel.normalized;
                                // Character hits deal the full pierce damage with a push of 28 and
                                // can be blocked or dodged.
                                hit.m_pushForce = 28f;
                                hit.m_hitCollider = col;
                                hit.m_blockable = true;
                                hit.m_dodgeable = true;
                                if (m_owner != null)
                                {
                                    hit.SetAttacker(m_owner);
                                }
                                targetChar.Damage(hit);
                            }

                            // Визуальный эффект попадания пули по существу
                            if (WildHuntBossModule.VanillaHitEffects != null)
                            {
                                WildHuntBossModule.VanillaHitEffects.Create(hits[r].point, Quaternion.identity, null, 1.0f, -1, default(ZDOID));
                            }

                            Destroy(this.gameObject);
                            return;
                        }
                        else if (!col.isTrigger)
                        {
                            if (this.m_authoritativeDamage)
                            {
                                // For solid non-character colliders, a destructible above the
                                // collider takes half the pierce damage (20 becomes 10). The
                                // bullet stops either way.
                                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                                if (destructible != null)
                                {
                                    HitData hit = new HitData();
                                    hit.m_damage.m_pierce = this.m_pierceDamage * 0.5f;
                                    hit.m_point = hits[r].point;
                                    hit.m_dir = m_vel.normalized;
                                    hit.m_hitCollider = col;
                                    if (m_owner != null)
                                    {
                                        hit.SetAttacker(m_owner);
                                    }
                                    destructible.Damage(hit);
                                }
                            }

                            if (WildHuntBossModule.VanillaHitEffects != null)
                            {
                                WildHuntBossModule.VanillaHitEffects.Create(hits[r].point, Quaternion.identity, null, 0.8f, -1, default(ZDOID));
                            }

                            Destroy(this.gameObject);
                            return;
                        }
                    }
                }
            }

            // No hit within the step, so the move is committed and its length counts toward the
            // range limit.
            transform.position = position + moveStep;
            this.m_traveled += stepLen;
        }
    }
}

/*
 * Keeps a pool of homing projectiles. Spawn reuses a pooled projectile or builds a new GameObject
 * with two glow children, then appends it to Active with its index. Tick runs on each fixed
 * SimClock step while the component is enabled. It moves every active projectile toward its target
 * and finds a new target when the old one is gone. Shots at bosses are checked against shields and
 * the ring gate. On a hit or a block, Release swap-removes the projectile from Active and pushes
 * it back onto the pool.
 */
using System.Collections.Generic;
using UnityEngine;
using Perimetro.Core;

namespace Perimetro.Gameplay
{
    public class Projectile
    {
        public GameObject go;
        public Transform t;
        public Enemy target;
        /// <summary>
        /// Compared with Enemy.version in Tick; a mismatch means the enemy object was reused for a
        /// different enemy, so the projectile must retarget.
        /// </summary>
        public int targetVersion;
        public BigNumber damage;
        /// <summary>
        /// Must always equal the projectile's position in Active, because Release trusts it to
        /// remove in constant time.
        /// </summary>
        public int index; // posición en la lista activa (evita IndexOf al liberar)
        public float loot = 1f;
    }

    // Pool de proyectiles: las salvas dejan de generar GameObjects.
    public class ProjectileManager : MonoBehaviour
    {
        public const int MaxProjectiles = 1500;
        public static ProjectileManager Instance { get; private set; }

        public float Speed = 9f;
        public readonly List<Projectile> Active = new List<Projectile>(MaxProjectiles);
        private readonly Stack<Projectile> pool = new Stack<Projectile>(MaxProjectiles);
        private Transform root;

        void Awake()
        {
            Instance = this;
            root = new GameObject("Projectiles").transform;
            root.SetParent(transform, false);
        }

        /// <summary>Lanza un proyectil. Devuelve false (y NO dispara) si el tope
        /// de 1500 activos estaba lleno.</summary>
        public bool Spawn(Vector2 position, Enemy target, BigNumber damage, float loot = 1f)
        {
            if (Active.Count >= MaxProjectiles) return false;
            Projectile p;
            if (pool.Count > 0) p = pool.Pop();
            else
            {
                // Built only when the pool is empty; later spawns reuse this object and its glow
                // children unchanged.
                var mr = Shapes.CreateObject("Projectile", Shapes.Polygon(4), Tint.Shape, 6, root);
                mr.transform.localScale = new Vector3(0.14f, 0.14f, 1f);
                // glow doble: halo del color del cañón + núcleo blanco
                Color gunCol = ModuleColors.Of(ModuleType.Cannon);
                var halo = Shapes.CreateObject("Glow", Shapes.Polygon(16), Tint.Shape, 5, mr.transform);
                halo.sharedMaterial = Shapes.AreaMaterial(new Color(gunCol.r, gunCol.g, gunCol.b, 0.17f));
                halo.transform.localScale = new Vector3(2.8f, 2.8f, 1f);
                var core = Shapes.CreateObject("GlowCore", Shapes.Polygon(16), Tint.Shape, 5, mr.transform);
                core.sharedMaterial = Shapes.AreaMaterial(new Color(1f, 1f, 1f, 0.28f));
                core.transform.localScale = new Vector3(1.7f, 1.7f, 1f);
                p = new Projectile { go = mr.gameObject, t = mr.transform };
            }

            p.target = target;
            p.targetVersion = target.version;
            p.damage = damage;
            p.loot = loot;
            p.t.position = position;
            // Read before Add, so it is the slot the projectile lands in. For example, with 5
            // active the new one gets index 5.
            p.index = Active.Count;
            Active.Add(p);
            p.go.SetActive(true);
            return true;
        }

        private void Release(Projectile p)
        {
            // Swap-remove. With 5 active, releasing index 1 moves the item at 4 into slot 1, sets
            // its index to 1, then drops slot 4. If p is already last, it is written over itself
            // and removed.
            int i = p.index;
            Projectile last = Active[Active.Count - 1];
            Active[i] = last;
            last.index = i;
            Active.RemoveAt(Active.Count - 1);
            // Dropped so a pooled projectile keeps no reference to an enemy.
            p.target = null;
            p.go.SetActive(false);
            pool.Push(p);
        }

        public void ClearAll()
        {
            // Going backward means each released item is the current last, so no item is moved
            // past the loop.
            for (int i = Active.Count - 1; i >= 0; i--) Release(Active[i]);
        }

        // --- Rendimiento: tiempo de actualización de los proyectiles ---
        public double UpdateMs { get; private set; }

        void OnEnable() { SimClock.Step += Tick; }
        void OnDisable() { SimClock.Step -= Tick; }

        private void Tick(float dt) // paso fijo de SimClock
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            EnemyManager em = EnemyManager.Instance;
            float step = Speed * dt;

            // Backward because Release moves the last item, which is already processed, into slot
            // i; each projectile is handled once per step.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Projectile p = Active[i];

                // Re-localizar objetivo si murió o el slot fue reutilizado
                Enemy target = p.target;
                if (target == null || !target.alive || target.version != p.targetVersion)
                {
                    // Searches only within 6 units of the projectile; if nothing is found, the
                    // shot is discarded.
                    target = em.Nearest(p.t.position, 6f);
                    if (target == null) { Release(p); continue; }
                    p.target = target;
                    p.targetVersion = target.version;
                }

                Vector3 pos = p.t.position;
                Vector3 dir = target.t.position - pos;
                float dist = dir.magnitude;

                // Escudos: el más cercano que cruza la trayectoria de un disparo
                // a un jefe recibe el impacto
                bool pierced = false;
                if (target.boss && em.Shields.Count > 0)
                {
                    // Unit direction of travel; the Max guard avoids dividing by zero when the
                    // projectile sits on the target.
                    Vector2 dv = (Vector2)(dir / Mathf.Max(dist, 0.0001f));
                    Enemy hitShield = null;
                    float bestAhead = float.MaxValue;
                    for (int s = 0; s < em.Shields.Count; s++)
                    {
                        Enemy sh = em.Shields[s];
                        if (!sh.alive) continue;
                        Vector2 rel = (Vector2)sh.t.position - (Vector2)pos;
                        float ahead = Vector2.Dot(rel, dv);
                        // ahead is the shield's distance along the path. Shields behind the shot,
                        // or beyond this step's travel, by more than their radius are skipped.
                        if (ahead < -sh.radius || ahead > step + sh.radius) continue;
                        // The cross product gives the perpendicular distance from the path. Under
                        // the radius means the path crosses the shield; the smallest ahead picks
                        // the nearest shield.
                        if (Mathf.Abs(rel.x * dv.y - rel.y * dv.x) < sh.radius && ahead < bestAhead)
                        { bestAhead = ahead; hitShield = sh; }
                    }
                    if (hitShield != null)
                    {
                        em.Damage(hitShield, p.damage, p.loot, false);
                        Release(p);
                        continue;
                    }
                    // The boss shot cleared every shield; Damage receives this flag.
                    pierced = true;
                }

                // Anillo de contención: bloquea los disparos a jefes cuyo paso lo cruza
                if (target.boss && RingGate.Active && RingGate.Blocks(pos,
                        pos + dir / Mathf.Max(dist, 0.0001f) * step))
                {
                    Fx.Burst(pos, 2, false, 1.5f);
                    Release(p);
                    continue;
                }
                // Hits when the target is within reach this step, so a shot never overshoots.
                if (dist <= target.radius + step)
                {
                    em.Damage(target, p.damage, p.loot, pierced);
                    Release(p);
                }
                else
                {
                    p.t.position = pos + (dir / dist) * step;
                }
            }
            // Stopwatch ticks converted to milliseconds.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            UpdateMs = SimClock.FirstStep ? ms : UpdateMs + ms; // se reinicia en el primer paso y acumula los siguientes
        }
    }
}

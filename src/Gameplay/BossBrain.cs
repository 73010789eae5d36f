/*
 * Runs one boss enemy from its approach to its death: Attach builds a hidden object holding this
 * brain, and from then on Tick runs once per SimClock step. Each Tick first checks that the same
 * boss is still alive and stops it at a hold radius around the base. ApplyPhase then rebuilds
 * every e-prefixed setting from the active profile and the boss's HP fraction. After that come
 * shields, late-tier modes, minion and lane waves, the warn-then-fire beam, and movement (orbit,
 * charge, or the Idle/Warn/Glide relocation cycle). Every helper the brain spawns (shields, hives,
 * beams, overlays, jams) is tracked in fields and removed by Cleanup or OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Perimetro.Audio;
using Perimetro.Core;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// Boss brain: approaches, anchors on a module face, then ritual phases.
    /// Everything reads the ACTIVE profile (Economy.BossProfileFor) — Armor,
    /// MinionEvery/Count, ShotEvery/Warn/Mult, RelocateEvery, Glide,
    /// ExposedSeconds, ShotHpFrac. Late bosses add extra twists:
    /// orbit-bounce, mirror-self, hive scatter, jamming.
    /// </summary>
    public class BossBrain : MonoBehaviour
    {
        /// <summary>
        /// The enemy this brain drives. Tick stops and destroys the brain when this enemy dies or
        /// its version changes.
        /// </summary>
        private Enemy boss;
        /// <summary>
        /// Copy of the boss's version when attached. If the Enemy object later reports a different
        /// version, Tick treats the boss as gone even though the object is still alive.
        /// </summary>
        private int version;
        private int wave;
        /// <summary>
        /// HP at attach time. Every phase threshold divides current HP by this, so the phases are
        /// fractions of the starting HP: with 1000 max HP, 500 left gives 0.5.
        /// </summary>
        private BigNumber maxHp;
        /// <summary>
        /// Chosen once from the wave number. Its Key string picks every per-boss branch in this
        /// class.
        /// </summary>
        private Economy.BossProfile prof;

        // Phases: approaching; idle at a face; lining up (warn ring); gliding to the next face.
        private enum Stage { Approach, Idle, Warn, Glide }

        /// <summary>
        /// Countdown of the exposed window for bosses whose profile Armor is below 1. While it is
        /// positive the boss takes full damage. It is refilled to ExposedSeconds each time the boss
        /// settles at a face.
        /// </summary>
        private float exposedT;
        /// <summary>
        /// Starts at Approach. Tick does nothing but wait until the boss reaches the hold radius.
        /// </summary>
        private Stage stage = Stage.Approach;
        /// <summary>
        /// Simulation time since the boss settled, already scaled by slow marks. Once it passes
        /// BossEnrageAfter, glob switches to the enrage factor.
        /// </summary>
        private float age;
        /// <summary>
        /// Seconds spent at a face. Relocation begins when this reaches the relocate interval times
        /// glob.
        /// </summary>
        private float relocT;
        /// <summary>
        /// Seconds since the last minion wave. It only counts while the circle boss's swarm gate is
        /// open.
        /// </summary>
        private float minionT;
        private float lineT = -1f;       // -1: no beam in flight
        /// <summary>
        /// Seconds since the last beam ended. It only grows while no warning line is up, so the
        /// cooldown and the warning never overlap.
        /// </summary>
        private float shotT;

        /// <summary>
        /// Seconds spent in the current Warn or Glide stage. Reset to zero at every stage change.
        /// </summary>
        private float stageT;
        /// <summary>
        /// The boss's polar angle around the base center, in degrees. Glide, orbit and spread
        /// spawns all read and write it. fromAngle and toAngle are the glide endpoints.
        /// </summary>
        private float angle;
        private float fromAngle;
        private float toAngle;
        /// <summary>
        /// The relocation warning ring at the destination. ClearMoveWarn destroys it.
        /// </summary>
        private Transform ring;
        private Transform line;
        /// <summary>
        /// The point on the base's face that the beam, or a charge, damages. lineEnd is the base
        /// center, where the warning line ends.
        /// </summary>
        private Vector2 shotTarget;
        private Vector2 lineEnd;

        // Per-step effective values, rebuilt from the profile by ApplyPhase.
        private float eMinionEvery;
        /// <summary>
        /// Beam cooldown before enrage scaling. ChargeStep also uses it as the charge cadence when
        /// chargeEvery is not positive.
        /// </summary>
        private float eShotEvery;
        private float eShotWarn;
        private bool eLaneShips;         // fixed-lane ship waves
        private float laneT;
        private int eMinionCount;
        /// <summary>
        /// Multiplier on wave contact damage. FireShot uses it only when ePct is zero.
        /// </summary>
        private double eShotMult;
        /// <summary>
        /// Whether the beam cycle runs this step. Turning it off while a warning is up makes Tick
        /// take the line down.
        /// </summary>
        private bool eShoot;
        /// <summary>
        /// Spread waves place minions evenly around the base at the boss's distance, not on the
        /// boss's own sides.
        /// </summary>
        private bool eSpread;

        // Late-game rotating profiles (Economy.BossProfileFor late tier).
        private float orbitDir = 1f;
        /// <summary>
        /// Orbit speed in degrees per second, before it is divided by the cadence factor.
        /// ExtraPhases raises it for orbitador in later phases.
        /// </summary>
        private float orbitSpeed = 22f;
        /// <summary>
        /// Seconds between orbit reversals, scaled by the cadence factor.
        /// </summary>
        private float orbitFlip = 10f;
        /// <summary>
        /// Orbiting shield enemies, with shieldVersions kept at the same index. An entry counts
        /// only while it is alive and its version still matches, so a recycled Enemy object is
        /// ignored.
        /// </summary>
        private List<Enemy> shields = new List<Enemy>();
        private List<int> shieldVersions = new List<int>();
        /// <summary>
        /// How many shields the next spawn creates. The circle boss sets it per ring phase: 12,
        /// then 8, then 4.
        /// </summary>
        private int shieldTarget = Economy.CircleShields;    // orbit shield count
        /// <summary>
        /// Once true, UpdateShields only moves the existing ring. Setting it back to false makes
        /// the next UpdateShields spawn a fresh ring at the current shieldTarget.
        /// </summary>
        private bool shieldsMade;
        /// <summary>
        /// Accumulated ring rotation in degrees, shared by every shield, so they turn as one rigid
        /// ring.
        /// </summary>
        private float shieldPhase;
        private bool eAdjRay;            // second beam at the adjacent face
        private bool shotAdj;            // current shot uses the adjacent beam
        private bool shotDual;           // current shot has a second beam
        private Vector2 shotTarget2;
        private Transform line2;
        private float mirrorDelayT = -1f; // -1: no delayed mirror reply pending
        private float relocEvery = -1f;  // Espejo: per-phase relocation interval
        private int mPhase;              // Espejo HP phase
        private int sentinelStep;        // lanes broken so far
        private double bubbleFrac = BubbleHpFrac; // Orbitador: bubble shield HP as a fraction of max HP
        private bool blindShields;       // Blindado: shields protect only while closed
        private float stunT;             // circle boss: all shields break together for a few seconds
        private float circVel;           // circle boss: current orbit speed
        private float circTargetVel;     // circle boss: random speed changes every ~1-3s
        private int circlePhase;         // circle boss: current ring phase (1..3)
        private float circleS0 = 1f;
        private int ringsLeft = 3;       // circle boss: rings still shown (3..1)
        private GameObject ringMid;
        private GameObject ringIn;
        private float gapAng;            // circle boss: shield-free gap direction
        private float gapT;              // circle boss: next abrupt gap turn
        private float gapDir = 1f;
        private Transform gapCut;        // circle boss: black punch over the rings (drawn above them)
        private Transform gapEdge;       // circle boss: bright rim lines at the gap
        private MeshFilter gapCutMf;
        private MeshFilter gapEdgeMf;
        /// <summary>
        /// Static cache shared by every brain, so an arc mesh built for one boss is reused by later
        /// ones. Entries are checked for null before reuse.
        /// </summary>
        private static readonly Dictionary<int, Mesh> arcMeshes = new Dictionary<int, Mesh>();
        private float chargeEvery = -1f; // charge cadence (-1 = use eShotEvery)
        private float chargeWarn = -1f;  // charge warn time (-1 = use eShotWarn)
        /// <summary>
        /// Wire parts parented to the boss body, created by Part. Cleanup destroys them all.
        /// </summary>
        private List<GameObject> parts = new List<GameObject>();

        // Nucleo: the outer triangles, broken one per HP phase.
        private List<GameObject> nucleoTris = new List<GameObject>();
        // Orbitador: the triangles circling the body.
        private List<Transform> orbitTris = new List<Transform>();

        // Late tier: extra attack modes (orbit-bounce, mirror-self, hive, jam).
        private float orbitT;
        /// <summary>
        /// Created on first use by UpdateGhost and then only hidden or shown. Cleanup destroys it.
        /// </summary>
        private Transform ghost;
        /// <summary>
        /// Live hive queens, with hiveVersions kept at the same index. Dead or recycled entries are
        /// pruned at the start of each UpdateHives.
        /// </summary>
        private List<Enemy> hives = new List<Enemy>();
        private List<int> hiveVersions = new List<int>();
        private const int HiveMax = 7;
        /// <summary>
        /// Hive cap in force. ExtraPhases raises it from HiveMax (7) to 8 from colmena's second
        /// phase.
        /// </summary>
        private int hiveMax = HiveMax;
        private float hiveReplenish = 9f;
        private float hiveBurstEvery = 2.5f;
        private float hiveSpawnT;
        private float hiveBurstT;
        /// <summary>
        /// False during the first fill, when hives come every 2.5 s. It becomes true once the cap
        /// is reached, and after that refills wait hiveReplenish times the cadence factor.
        /// </summary>
        private bool hivesPrimed;
        private bool hiveAlt;
        /// <summary>
        /// One jammed module and the seconds left before UpdateJam releases it.
        /// </summary>
        private sealed class Jam { public SlotModule M; public float Left; }
        private List<Jam> jams = new List<Jam>();
        /// <summary>
        /// Only eclipse reads jamCount and jamLeft. Other bosses use fixed counts and durations
        /// inside UpdateJam.
        /// </summary>
        private int jamCount = 2;
        private float jamLeft = 5f;
        private float jamT;

        /// <summary>
        /// The e-flags below are cleared at the start of ApplyLate every step, then set again by
        /// the boss's mode, so a mode lasts only while its phase says so.
        /// </summary>
        private bool eOrbit;             // orbit the base between lunges
        private bool eMirror;            // ghost mirrored shot, both beams
        private bool eHives;             // spawn swarm motherships
        private bool eJam;               // periodically jam a module
        /// <summary>
        /// When above zero, beams deal this fraction of the base's MaxHp instead of scaled contact
        /// damage. For example, 0.12 on a 500 HP base deals 60.
        /// </summary>
        private float ePct;              // beam damage as a fraction of the base's max HP
        private int nPhase;              // Nucleo HP phase (1..4)
        private int xPhase;              // late-tier boss HP phase

        /// <summary>
        /// Creates a fresh GameObject and adds the brain to it. Adding the component enables it,
        /// which subscribes Tick before boss is assigned; Tick's null check covers that gap.
        /// BuildShape runs last because it needs prof.Key and the boss's scale.
        /// </summary>
        public static void Attach(Enemy e, int waveNumber)
        {
            var brain = new GameObject("BossBrain").AddComponent<BossBrain>();
            brain.boss = e;
            brain.version = e.version;
            brain.wave = waveNumber;
            brain.maxHp = e.hp;
            brain.prof = Economy.BossProfileFor(waveNumber);
            brain.exposedT = brain.prof.ExposedSeconds;
            {
                bool circle = brain.prof.Key == "circulo";
                // The circulo boss passes smaller factors to FitLabel than the 1 and 1.0 that
                // every other boss uses.
                if (EnemyManager.Instance != null) EnemyManager.Instance.FitLabel(e, circle ? 0.36f : 1f, circle ? 0.34 : 1.0);
            }
            brain.BuildShape();
        }

        /// <summary>
        /// Tick is driven by the simulation step event rather than Unity's Update, so dt is the
        /// step length.
        /// </summary>
        private void OnEnable() { SimClock.Step += Tick; }
        private void OnDisable() { SimClock.Step -= Tick; }
        /// <summary>
        /// Destroys the world objects that are not parented to the boss: gap overlays, charge
        /// marker, and beam lines. It also turns off the shared RingGate so the gate does not
        /// outlive the circle boss. Cleanup handles the spawned enemies and parts.
        /// </summary>
        private void OnDestroy()
        {
            ClearMoveWarn();
            RingGate.Active = false;
            if (gapCut != null) Destroy(gapCut.gameObject);
            if (gapEdge != null) Destroy(gapEdge.gameObject);
            if (chargeMark != null) Destroy(chargeMark.gameObject);
            if (line != null) Destroy(line.gameObject);
            if (line2 != null) Destroy(line2.gameObject);
            Cleanup();
        }

        private static Color Red(float a) => new Color(1f, 0.23f, 0.23f, a);

        /// <summary>
        /// Order matters within each step. The approach check comes first, then armor, slow and
        /// enrage, then ApplyPhase, which must run before anything reads the e-fields. Shields,
        /// late modes, waves and beams follow, and movement comes last.
        /// </summary>
        private void Tick(float dt)
        {
            if (boss == null) return;
            // Cleanup runs before Destroy so that shields, hives and jams are released in the same
            // step the boss is lost.
            if (!boss.alive || boss.version != version)
            {
                // Killed or life-stolen: clean up, then step aside for respawns.
                Cleanup();
                Destroy(gameObject);
                return;
            }
            var bc = BaseController.Instance;
            if (bc == null) return;

            var center = (Vector2)bc.transform.position;
            float holdR = Mathf.Max(4f, Cannon.SharedRange - Economy.BossHoldMargin); // stay in our own lasers' reach
            // Never let the boss overlap the base's own hexagon.
            holdR = Mathf.Max(holdR, bc.ContactRadius + boss.radius + 0.3f);
            // The boss's offset from the base center, used both for the arrival test and for the
            // starting angle.
            var rel = (Vector2)boss.t.position - center;

            // Orbitador's bubble and triangles update before the approach check, so the bubble
            // already surrounds the boss while it flies in.
            if (prof.Key == "orbitador") { UpdateBubble(); UpdateOrbitTriangles(dt); }

            if (stage == Stage.Approach)
            {
                // Settle once inside the lasers' reach, then glide to the nearest face.
                if (rel.magnitude <= holdR)
                {
                    boss.hold = true;
                    boss.speed = 0f;
                    angle = Mathf.Atan2(rel.y, rel.x) * Mathf.Rad2Deg;
                    fromAngle = angle;
                    toAngle = bc.SlotAngleDegrees(NearestFace(bc, angle));
                    stage = Stage.Glide;
                    stageT = 0f;
                    exposedT = prof.ExposedSeconds;
                }
                return;
            }

            // Armored bosses: brief exposed windows take chip damage.
            if (prof.Key == "blindado") FrontShieldStep(dt, center);
            else if (prof.Armor < 1f)
            {
                exposedT -= dt;
                // When the window runs out, armor becomes the profile's factor. The material is
                // swapped only when the state flips, not every step.
                bool armored = exposedT <= 0f;
                boss.armor = armored ? prof.Armor : 1f;
                if (armored != boss.armored)
                {
                    boss.armored = armored;
                    boss.rend.sharedMaterial = armored
                        ? Shapes.AreaMaterial(new Color(0.78f, 0.8f, 0.88f, 1f))
                        : Shapes.Material(Tint.Danger);
                }
            }

            // Marks slow the boss (moves and ritual waits alike)
            if (Time.time < boss.slowUntil && boss.slowFactor < 0.999f) dt *= boss.slowFactor;

            age += dt;
            // Ritual cadence runs 40% faster after 35 s
            float glob = age > Economy.BossEnrageAfter ? Economy.BossEnrageFactor : 1f;

            ApplyPhase();
            if (prof.Key == "circulo")
            {
                UpdateCircleRings(dt);
                // A broken ring stalls the circle boss. The early return skips shields, waves,
                // beams and movement, and armor 2 applies while it lasts. Clearing shieldsMade at
                // the end makes UpdateShields spawn the next phase's ring.
                if (stunT > 0)
                {
                    // Broken shield: everything waits and the boss is exposed
                    stunT -= dt;
                    boss.armor = 2f;
                    boss.armored = false;
                    if (stunT <= 0) { stunT = 0f; boss.armor = 1f; shieldsMade = false; }
                    return;
                }
            }
            // Shields run for circulo, centinela, the wave-100 artillery loop, blindado while
            // armored, and nucleo only in its first phase. Once nucleo passes that phase, nothing
            // moves its shields, and NucleoPhase discards them.
            if (prof.Key == "circulo" || prof.Key == "centinela" || InfiniteArtillery || (blindShields && boss.armored) || (prof.Key == "nucleo" && nPhase == 1)) UpdateShields(dt);

            // glob is passed on as the cadence factor, so hive, jam and orbit timers also speed up
            // when the boss enrages.
            UpdateLate(dt, glob, bc, center, holdR);
            // Swarm gate (circle boss): ships come out in timed bursts
            bool swarmOn = prof.Key != "circulo" || UpdateSwarmGate(dt);
            if (eLaneShips && swarmOn)
            {
                laneT += dt;
                // Lane rings come every 5 s for the circle boss and every 8 s for other bosses,
                // both times glob.
                if (laneT >= (prof.Key == "circulo" ? 5f : 8f) * glob) { laneT = 0f; SpawnLaneShips(); }
            }
            if (swarmOn) minionT += dt;
            // Minion cadence: swarm bosses ship a bit faster
            float mGlob = prof.Key == "enjambre" ? 0.5f * (1f + glob) : glob;
            if (swarmOn && minionT >= eMinionEvery * mGlob)
            {
                minionT = 0f;
                SpawnMinions(center);
            }

            // Blindado sends a ring of six small minions every 5 s times glob. They sit at the
            // boss's own distance from the base, 60° apart from a random start, each jittered by
            // up to 0.3.
            if (prof.Key == "blindado")
            {
                ringShipT += dt;
                if (ringShipT >= 5f * glob)
                {
                    ringShipT = 0f;
                    float ringR = Vector2.Distance(center, (Vector2)boss.t.position);
                    float start = UnityEngine.Random.Range(0f, 360f);
                    for (int n = 0; n < 6; n++)
                    {
                        float a = (start + n * 60f) * Mathf.Deg2Rad;
                        Vector2 p = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * ringR + UnityEngine.Random.insideUnitCircle * 0.3f;
                        SpawnMinionAt(p, true);
                    }
                }
            }

            // Mirror-self: the ghost fires its delayed reply
            if (mirrorDelayT >= 0f)
            {
                mirrorDelayT -= dt;
                if (mirrorDelayT < 0f)
                {
                    SpawnShotFlash(mirrorOrigin2, lineEnd);
                    if (line2 != null) Destroy(line2.gameObject);
                    line2 = null;
                    bc.TakeDamage(bc.MaxHp * ePct, shotTarget2);
                }
            }

            // The beam cycle has two states: counting down the cooldown (lineT is -1) or running
            // the warning (lineT is 0 or more). FireShot sets lineT back to -1.
            if (eShoot)
            {
                if (lineT >= 0f)
                {
                    lineT += dt;
                    UpdateLine();
                    if (lineT >= eShotWarn) FireShot(bc);
                }
                else
                {
                    shotT += dt;
                    if (shotT >= eShotEvery * glob) StartShot(bc, center);
                }
            }
            else if (lineT >= 0f)
            {
                // Beams turned off with a warning line up (a phase without them): it is taken
                // down, as at a stall.
                if (line != null) Destroy(line.gameObject);
                // Both warning lines and the dual and adjacent flags are reset so the next
                // StartShot begins clean.
                if (line2 != null) Destroy(line2.gameObject);
                line = null; line2 = null; lineT = -1f; shotT = 0f;
                shotDual = false; shotAdj = false;
            }

            // Late bosses run their own movement; shield/ray logic above still applies.
            if (eOrbit)
            {
                if (prof.Key == "circulo" && ChargeStep(dt, glob, bc, center, holdR)) return;
                OrbitStep(dt, glob, center, holdR);
                return;
            }

            // Blindado, and the circle boss in phase 2, charge from the Idle stage. A running
            // charge returns before the relocation switch, so relocation waits until the boss is
            // back.
            if (prof.Key == "blindado" || (prof.Key == "circulo" && circlePhase == 2))
            {
                if (ChargeStep(dt, glob, bc, center, holdR)) return;
            }

            switch (stage)
            {
                case Stage.Idle:
                    relocT += dt;
                    // Espejo uses its per-phase interval when one is set. Every other boss uses
                    // the profile's RelocateEvery. Both are scaled by glob.
                    if (relocT >= (prof.Key == "espejo" && relocEvery > 0f ? relocEvery : prof.RelocateEvery) * glob) StartRelocate(center, holdR);
                    break;

                case Stage.Warn:
                    stageT += dt;
                    // The warning ring stays up for BossRelocateWarn seconds. The glide then
                    // starts from the current angle, and the warning visuals are removed.
                    if (stageT >= Economy.BossRelocateWarn)
                    {
                        stage = Stage.Glide;
                        stageT = 0f;
                        fromAngle = angle;
                        ClearMoveWarn();
                    }
                    break;

                case Stage.Glide:
                    // Glide along the orbit (smoothstep).
                    stageT += dt;
                    // Smoothstep over prof.Glide seconds: halfway through, t = 0.5 gives k = 0.5,
                    // and at t = 0.25, k = 0.15625. LerpAngle takes the shorter way around, and
                    // the boss stays on the hold circle the whole time.
                    float t = Mathf.Clamp01(stageT / prof.Glide);
                    float k = t * t * (3f - 2f * t);
                    angle = Mathf.LerpAngle(fromAngle, toAngle, k);
                    float a = angle * Mathf.Deg2Rad;
                    boss.t.position = (Vector3)(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * holdR);
                    if (t >= 1f)
                    {
                        // Settling restarts the relocation clock and refills the exposed window,
                        // so an armored boss is briefly vulnerable after each move.
                        stage = Stage.Idle;
                        relocT = 0f;
                        exposedT = prof.ExposedSeconds;
                    }
                    break;
            }
        }

        /// <summary>
        /// Called every step to rebuild the e-fields from the profile, then applies overrides in a
        /// fixed order: artillery loop, HP gate for beams, blindado, lane breaks, enjambre,
        /// ApplyLate, ExtraPhases, and the circle boss last. Whatever a later block sets wins.
        /// </summary>
        private void ApplyPhase()
        {
            eMinionEvery = prof.MinionEvery;
            eMinionCount = prof.MinionCount;
            eShotEvery = prof.ShotEvery;
            eShotWarn = prof.ShotWarn;
            eShotMult = prof.ShotMult;
            // The wave-100 artillery loop keeps firing, but each beam deals 0.24 of the profile
            // damage and comes half as often.
            if (InfiniteArtillery) { eShotMult *= 0.24; eShotEvery *= 2f; }
            // Beams begin only once HP falls to the profile's fraction. With ShotHpFrac 0.5 and
            // 1000 max HP, the first beam can start at 500 HP.
            eShoot = boss.hp <= maxHp * prof.ShotHpFrac;
            eSpread = prof.Key == "enjambre";
            if (prof.Key == "blindado") eShoot = false; // ships/shields only
            // Blindado never fires beams, but this value still matters. ChargeStep falls back to
            // eShotEvery, so a lone blindado charges every 4.5 s.
            if (prof.Key == "blindado" && BossIsAlone()) eShotEvery = 4.5f;
            eLaneShips = prof.Key == "centinela" || InfiniteArtillery;
            double hpf = (boss.hp / maxHp).ToDouble();
            if (prof.Key == "centinela" || InfiniteArtillery)
            {
                // Centinela needs 1 lane break at 66% HP and 2 at 33%. The artillery loop needs 1
                // at 50%. sentinelStep only rises, so healing back above a threshold never replays
                // a break.
                int need = prof.Key == "centinela" ? (hpf <= 0.33 ? 2 : hpf <= 0.66 ? 1 : 0) : (hpf <= 0.5 ? 1 : 0);
                { 
                    if (need > sentinelStep) // a lane broke: drop the shields
                    {
                        sentinelStep = need;
                        Sfx.PlayGame(SfxId.BossSpawn, 0.5f, false);
                        Fx.Shake(0.1f); Fx.Burst(boss.t.position, 12, false, 3f);
                        DiscardShields(); shieldsMade = false;
                    }
                }
            }
            // Enjambre sends its full minion count only at or below half HP with nothing else on
            // the field. Otherwise it sends half, using integer division, so a count of 7 becomes
            // 3.
            if (prof.Key == "enjambre") eMinionCount = (hpf <= 0.5 && BossIsAlone() ? prof.MinionCount : prof.MinionCount / 2);
            ApplyLate(hpf);
            ExtraPhases(hpf);
            if (prof.Key == "circulo")
            {
                // Three rings, one breaks at each third of the HP.
                double hp = (boss.hp / maxHp).ToDouble();
                // Ring phases split at thirds: above 0.6667 is phase 1, above 0.3333 is phase 2,
                // and anything lower is phase 3.
                int p = hp > 0.6667 ? 1 : hp > 0.3333 ? 2 : 3;
                eLaneShips = false;
                eAdjRay = false;
                chargeEvery = chargeWarn = -1f;
                // Shield count per phase is 12, then 8, then 4. shieldSize switches to
                // CircleShieldSize below 12.
                shieldTarget = p == 2 ? 8 : (p == 1 ? 12 : 4);
                if (p == 1)
                {
                    // spawner: lane ships and a spread swarm, no beam
                    eMinionEvery = 5f; eMinionCount = 4;
                    eShoot = false; eSpread = true; eLaneShips = true;
                }
                else if (p == 2)
                {
                    // big swarm, beams and charges
                    eMinionEvery = 2.5f; eMinionCount = 12;
                    eShoot = true; eSpread = true;
                    eShotEvery = 7f; eShotWarn = 1.6f;
                    chargeEvery = 6f; chargeWarn = 2f;
                }
                else
                {
                    // orbiting with adjacent beams, charges and jamming
                    eMinionEvery = 4f; eMinionCount = 6;
                    eShoot = true; eSpread = true;
                    eShotEvery = 4.5f; eShotWarn = 1.4f;
                    eAdjRay = true; eOrbit = true; eJam = true;
                    chargeEvery = 7f; chargeWarn = 1.2f;
                }
                // The field is cleared only when the boss enters phase 2, once per change, not on
                // every step spent in that phase.
                if (p != circlePhase) // next ring breaks
                {
                    if (p == 2) ClearShips(); // ship cleanup at a ring CHANGE, not per step
                    circlePhase = p;
                }
            }
        }

        // Clear the swarm around, never the boss nor its shields.
        private void ClearShips()
        {
            var em = EnemyManager.Instance;
            if (em == null) return;
            if (WaveSpawner.Instance != null) WaveSpawner.Instance.CancelRemainingSpawns();
            for (int i = em.Active.Count - 1; i >= 0; i--)
            {
                var e = em.Active[i];
                if (e != boss && !e.boss && !e.shield) em.Discard(e);
            }
        }

        // Lane ships: one ring of ships per wave lane.
        private void SpawnLaneShips()
        {
            // One ring per lane angle of this wave. Ring size is a random integer from 3 to cap
            // inclusive, since the integer Random.Range excludes its upper bound. The circle boss
            // caps it at 6.
            float[] lanes = WaveSpawner.Lanes(wave);
            int heavy = prof.Key == "circulo" ? 6 : 99;
            int cap = Mathf.Min(heavy, WaveSpawner.MaxSidesFor(wave));
            int n = 0;
            foreach (float ang in lanes)
            {
                // n counts lanes as they go by, so the artillery loop stops after its first two
                // lanes.
                if (InfiniteArtillery && n++ >= 2) break; // only two lanes for the artillery loop
                WaveSpawner.SpawnAtRing(wave, UnityEngine.Random.Range(3, cap + 1), ang, 1f, 1f, 1f, 1f);
            }
        }
        /// <summary>
        /// True only for artillero at exactly wave 100.
        /// </summary>
        private bool InfiniteArtillery => prof.Key == "artillero" && wave == 100;
        // True when nothing but the boss, its shields and its minions is on the field.
        private bool BossIsAlone()
        {
            // Pending wave spawns count as company, so the boss is never alone while a wave is
            // still arriving. With no enemy manager it counts as alone.
            if (WaveSpawner.Instance != null && WaveSpawner.Instance.HasPendingSpawns) return false;
            var em = EnemyManager.Instance;
            if (em == null) return true;
            foreach (var e in em.Active)
                if (e != boss && !e.boss && !e.shield && !e.minion) return false;
            return true;
        }

        // Late-tier attack modes per boss; reset every step.
        private void ApplyLate(double hpf)
        {
            // Every late flag and ePct is cleared each step. With ePct at 0, FireShot falls back
            // to contact damage times eShotMult.
            eOrbit = eMirror = eHives = eJam = false;
            ePct = 0f;
            switch (prof.Key)
            {
                case "orbitador": eOrbit = true; eShoot = true; ePct = 0.12f; break;
                case "espejo": eMirror = true; eShoot = true; ePct = 0.11f; MirrorPhase(hpf); break;
                case "colmena": eHives = true; eShoot = true; ePct = 0.3f; break;
                case "eclipse": eJam = true; eShoot = false; break;
                // Nucleo sets all of its modes and cadences inside NucleoPhase.
                case "nucleo": NucleoPhase(hpf); break;
            }
        }

        private void ExtraPhases(double hpf)
        {
            // Late bosses get extra HP phases, applied per boss below.
            bool late = (prof.Key == "artillero" && !InfiniteArtillery) || prof.Key == "enjambre" || prof.Key == "orbitador"
                || prof.Key == "colmena" || prof.Key == "eclipse";
            if (!late) return;
            // Enjambre has two phases, split at 25% HP. The other late bosses have three, split at
            // 66% and 33%.
            int p = prof.Key == "enjambre" ? (hpf <= 0.25 ? 2 : 1) : hpf > 0.66 ? 1 : hpf > 0.33 ? 2 : 3;
            if (p != xPhase)
            {
                // xPhase starts at 0, so the first step records the phase without any effect.
                // Effects play only when the phase number goes up after that.
                bool degraded = p > xPhase && xPhase > 0;
                xPhase = p;
                if (p > 1 && degraded)
                {
                    Fx.Float((Vector2)boss.t.position + Vector2.up * (boss.radius + 0.9f),
                        Loc.T("boss.xphase." + prof.Key + p), Palette.Danger, true);
                    Sfx.PlayGame(SfxId.BossSpawn, 0.5f, false);
                    Fx.Shake(0.12f); Fx.Burst(boss.t.position, 14, false, 3.5f);
                    if (prof.Key == "orbitador") BreakOrbitTriangle();
                    // Orbitador's third phase brings a second, weaker bubble worth 4.5% of max HP.
                    // Clearing both flags makes UpdateBubble spawn it on the next step.
                    if (prof.Key == "orbitador" && p == 3) { bubbleFrac = 0.045; bubbleMade = false; bubbleBroke = false; }
                }
            }
            // Artillero adds the adjacent second beam in phase 3, and from phase 2 its cooldown is
            // 0.8 of the profile value.
            if (prof.Key == "artillero") { eAdjRay = p >= 3; if (p >= 2) eShotEvery = prof.ShotEvery * 0.8f; }
            if (prof.Key == "enjambre") { if (p >= 2) { eMinionCount = 15; eMinionEvery = 2f; } }
            // Orbitador speeds up from 22 to 30 to 40 degrees per second, and after phase 1 it
            // reverses every 6 s instead of every 10 s.
            if (prof.Key == "orbitador") { orbitSpeed = p == 1 ? 22f : p == 2 ? 30f : 40f; orbitFlip = p == 1 ? 10f : 6f; }
            if (prof.Key == "colmena") { hiveMax = p >= 2 ? 8 : HiveMax; hiveReplenish = p >= 2 ? 6f : 9f; hiveBurstEvery = p >= 3 ? 1.5f : 2.5f; }
            // Eclipse jams 2, then 3, then 3 modules at a time. In phase 3 each jam lasts 6 s and
            // the beam switches on at 6% of the base's max HP.
            if (prof.Key == "eclipse") { jamCount = Mathf.Min(3, p + 1); jamLeft = p >= 3 ? 6f : 5f; if (p >= 3) { eShoot = true; eShotEvery = 6f; eShotWarn = 1.5f; ePct = 0.06f; } }
        }

        // Orbitador xphase: a triangle breaks off the ring, never re-forms.
        private void BreakOrbitTriangle()
        {
            // The oldest triangle is removed. The rest spread out again on their own, because
            // UpdateOrbitTriangles spaces them by the current count.
            if (orbitTris.Count == 0) return;
            var tri = orbitTris[0];
            orbitTris.RemoveAt(0);
            if (tri == null) return;
            Fx.Burst(tri.position, 18, false, 5f);
            Destroy(tri.gameObject);
        }

        // The face nearest to `angleDegrees`, not counting the nearest one itself.
        private static int SecondFace(BaseController bc, float angleDegrees)
        {
            // Starting best at a face other than f0 keeps the result off the nearest face. Callers
            // need at least two sides, and StartShot checks that before calling.
            int f0 = NearestFace(bc, angleDegrees);
            int best = f0 == 0 ? 1 : 0;
            float bd = 999f;
            for (int s = 0; s < bc.Sides; s++)
            {
                if (s == f0) continue;
                float d = Mathf.Abs(Mathf.DeltaAngle(angleDegrees, bc.SlotAngleDegrees(s)));
                if (d < bd) { bd = d; best = s; }
            }
            return best;
        }

        private Vector2 mirrorOrigin2;

        private void MirrorPhase(double hpf)
        {
            // Three espejo phases split at 66% and 33%. The mirror-phase text and effects play
            // only when the phase goes up past 1.
            int p = hpf > 0.66 ? 1 : hpf > 0.33 ? 2 : 3;
            if (p != mPhase)
            {
                mPhase = p;
                if (p > 1)
                {
                    Fx.Float((Vector2)boss.t.position + Vector2.up * (boss.radius + 0.9f),
                        Loc.T("boss.mphase" + p), Palette.Danger, true);
                    Sfx.PlayGame(SfxId.BossSpawn, 0.5f, false);
                    Fx.Shake(0.12f); Fx.Burst(boss.t.position, 14, false, 3.5f);
                }
            }
            // Espejo relocates faster with each phase.
            relocEvery = p == 2 ? 8f : (p == 1 ? prof.RelocateEvery : 6f);
            if (p == 3) eMinionCount = 10;
            // With nothing else on the field, espejo's minions come at 0.8 of the profile
            // interval.
            eMinionEvery = BossIsAlone() ? prof.MinionEvery * 0.8f : prof.MinionEvery;
        }

        private void NucleoPhase(double hpf)
        {
            // Four phases, one per quarter of HP. The phase label also shows on the very first
            // step, when nPhase moves from 0 to 1.
            int p = hpf > 0.75 ? 1 : hpf > 0.5 ? 2 : hpf > 0.25 ? 3 : 4;
            if (p != nPhase)
            {
                nPhase = p;
                Fx.Float((Vector2)boss.t.position + Vector2.up * (boss.radius + 0.9f),
                    Loc.T("boss.nphase" + p), Palette.Danger, true);
                if (p > 1)
                {
                    Sfx.PlayGame(SfxId.BossSpawn, 0.6f, false);
                    Fx.Shake(0.15f); Fx.Burst(boss.t.position, 16, false, 4f);
                    // Each later phase drops the shield ring and breaks one of the three outer
                    // triangles, so phases 2, 3 and 4 use them up.
                    DiscardShields(); BreakTriangle();
                }
            }
            switch (p)
            {
                // Nucleo cycles through the late modes: orbit with fast weak beams, then mirror
                // beams, then hives with no beams or minions, then jamming with heavy beams.
                case 1: eOrbit = true; eShoot = true; eShotEvery = 2.2f; eShotWarn = 0.7f; ePct = 0.035f; eMinionEvery = 6f; eMinionCount = 4; break;
                case 2: eMirror = true; eShoot = true; eShotEvery = 6f; eShotWarn = 1.6f; ePct = 0.08f; eMinionEvery = 5f; eMinionCount = 7; break;
                case 3: eHives = true; eShoot = false; eMinionCount = 0; break;
                default: eJam = true; eShoot = true; eShotEvery = 3.5f; eShotWarn = 1.5f; ePct = 0.13f; eMinionEvery = 4f; eMinionCount = 5; break;
            }
        }

        /// <summary>
        /// A mode that switched off this step has its leftovers removed: hives are discarded and
        /// jammed modules released.
        /// </summary>
        private void UpdateLate(float dt, float k, BaseController bc, Vector2 center, float holdR)
        {
            UpdateGhost(center);
            if (prof.Key == "orbitador") UpdateOrbitWaves(dt, k);
            if (eHives) UpdateHives(dt, k, bc, center, holdR);
            else if (hives.Count > 0) DiscardHives();
            if (eJam) UpdateJam(dt, k, bc);
            else if (jams.Count > 0) UnjamAll();
        }

        private bool orbitWaveStarted;
        private float orbitWaveT;
        private const float OrbitWaveFirst = 5f;
        private const float OrbitWaveEvery = 10f;
        private const float OrbitWaveWeak = 0.4f;
        private const int OrbitWaveCount = 6;

        // Orbitador: 6 weak escorts every 10s after a first wave at 5s.
        private void UpdateOrbitWaves(float dt, float k)
        {
            var em = EnemyManager.Instance;
            if (em == null) return;
            orbitWaveT += dt;
            // The first escort wave comes after 5 s of unscaled time. Every later wave waits 10 s
            // times the cadence factor.
            if (orbitWaveT < (orbitWaveStarted ? OrbitWaveEvery * k : OrbitWaveFirst)) return;
            orbitWaveT = 0f;
            orbitWaveStarted = true;
            for (int i = 0; i < OrbitWaveCount; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                // Each escort gets its own random direction at distance 24.
                Vector2 p = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 24f;
                // Escorts have 0.4 of normal HP and contact damage and 0.2 of the reward, and each
                // one's speed is varied by ±10%.
                var w = em.Spawn(3, Economy.EnemyHp(wave, 3) * (Prestige.EnemyHpMult * OrbitWaveWeak), Economy.EnemyReward(wave, 3) * 0.2f, Economy.EnemyContactDamage(wave, 3) * OrbitWaveWeak, Economy.EnemySpeed(3) * UnityEngine.Random.Range(0.9f, 1.1f) * Prestige.EnemySpeedMult, 0.69f, p);
                w.minion = true;
            }
        }

        private const float BubbleRadiusMult = 2.25f;
        private const double BubbleHpFrac = 0.15;
        private bool bubbleMade;
        private bool bubbleBroke;
        private Enemy bubble;
        private int bubbleVersion;

        // The bubble shield: a single shield around the WHOLE boss; while it
        // stands the boss takes no damage, once popped direct hits land.
        private void UpdateBubble()
        {
            // The bubble is spawned once per bubbleMade cycle, then kept centered on the boss. Its
            // death is detected by alive and version. The pop is handled once through bubbleBroke,
            // until ExtraPhases resets both flags.
            var em = EnemyManager.Instance;
            if (em == null || boss == null) return;
            // Sized to the boss's current scale.
            float R = boss.t.localScale.x * BubbleRadiusMult;
            if (!bubbleMade)
            {
                bubbleMade = true;
                bubble = em.Spawn(48, maxHp * bubbleFrac, Economy.EnemyReward(wave, 6) * 0.5, Economy.EnemyContactDamage(wave, 6), 0f, R, (Vector2)boss.t.position);
                bubble.hold = true; bubble.shield = true; bubble.armored = true;
                bubble.spin = 0f; bubble.radius = R;
                bubble.t.rotation = Quaternion.identity;
                bubble.filter.sharedMesh = Shapes.Ring(48, 0.94f); // thin bubble, not a slab
                bubble.rend.sharedMaterial = Shapes.AreaMaterial(new Color(0.55f, 0.85f, 1f, 1f));
                bubbleVersion = bubble.version;
                em.Shields.Add(bubble);
            }
            bool open = bubble == null || !bubble.alive || bubble.version != bubbleVersion;
            if (!open)
            {
                // Float ON the boss.
                bubble.t.position = boss.t.position;
                bubble.labelT.position = (Vector3)((Vector2)boss.t.position + Vector2.up * (R + 0.45f));
                // Armor 0 while the bubble stands. The grey material is applied only if the boss
                // was not already marked armored.
                boss.armor = 0f; if (!boss.armored) { boss.armored = true; boss.rend.sharedMaterial = Shapes.AreaMaterial(new Color(0.78f, 0.8f, 0.88f, 1f)); }
            }
            else if (!bubbleBroke)
            {
                // Popped: direct and volley damage both land.
                bubbleBroke = true;
                // Removes dead or non-shield entries from the manager's shared shield list so the
                // popped bubble drops out of it.
                em.Shields.RemoveAll(e => e == null || !e.alive || !e.shield);
                boss.armor = 1f; boss.armored = false;
                boss.rend.sharedMaterial = Shapes.Material(Tint.Danger);
                Sfx.PlayGame(SfxId.BossSpawn, 0.8f, false);
                Fx.Shake(0.2f); Fx.Burst(boss.t.position, 24, false, 6f);
                Fx.Float((Vector2)boss.t.position + Vector2.up * (R + 0.9f), Loc.T("boss.bubble.broken"), Palette.Reward, true);
            }
        }
        private void DiscardBubble()
        {
            var em = EnemyManager.Instance;
            if (em != null && bubble != null && bubble.alive && bubble.version == bubbleVersion) { em.Discard(bubble); em.Shields.RemoveAll(e => e == null || !e.alive || !e.shield); }
            bubble = null;
        }

        // Orbitador: the triangles circle the body together.
        private float orbitTriPhase;
        private void UpdateOrbitTriangles(float dt)
        {
            // 45 degrees per second, one full turn every 8 s.
            orbitTriPhase += 45f * dt; // 8s full turn
            for (int i = 0; i < orbitTris.Count; i++)
            {
                var tri = orbitTris[i];
                if (tri == null) continue;
                // Spacing comes from the current count: four triangles sit 90° apart, and three
                // sit 120° apart after one breaks.
                float a = orbitTriPhase + 360f * i / Mathf.Max(1, orbitTris.Count);
                float r = a * Mathf.Deg2Rad;
                tri.localPosition = new Vector3(Mathf.Cos(r), Mathf.Sin(r), 0f) * 1.45f;
                tri.localRotation = Quaternion.Euler(0f, 0f, a - 90f);
            }
        }

        /// <summary>
        /// Forces the Idle stage and clears any move warning, so relocation never starts while
        /// orbiting. The circle boss drifts in random-speed segments. Other bosses keep a constant
        /// speed and reverse on a timer.
        /// </summary>
        private void OrbitStep(float dt, float k, Vector2 center, float holdR)
        {
            ClearMoveWarn();
            stage = Stage.Idle;
            relocT = 0f;
            if (prof.Key == "circulo") // circle boss: random speed per segment
            {
                orbitT -= dt;
                if (orbitT <= 0f)
                {
                    orbitT = UnityEngine.Random.Range(1.2f, 3f);
                    // Each segment lasts 1.2 to 3 s, has a 40% chance to reverse direction, and
                    // picks a speed of 25 to 95 degrees per second. A stopped boss counts as
                    // moving positive.
                    circTargetVel = (UnityEngine.Random.value < 0.4f ? -Mathf.Sign(circVel == 0 ? 1f : circVel) : Mathf.Sign(circVel == 0 ? 1f : circVel)) * UnityEngine.Random.Range(25f, 95f);
                }
                // Speed changes by at most 150 degrees per second each second, so going from +95
                // to -95 takes about 1.27 s.
                circVel = Mathf.MoveTowards(circVel, circTargetVel, 150f * dt);
                // Dividing by the cadence factor makes the orbit faster as the factor drops: a
                // factor of 0.5 would double the angular speed.
                angle += circVel / k * dt;
                float a = angle * Mathf.Deg2Rad;
                boss.t.position = (Vector3)(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * holdR);
                return;
            }
            orbitT += dt;
            if (orbitT >= orbitFlip * k)
            {
                orbitT = 0f;
                orbitDir = -orbitDir; // the bounce: reverses direction every so often
                Sfx.PlayGame(SfxId.BossSpawn, 0.3f, false);
            }
            angle += orbitDir * (orbitSpeed / k) * dt;
            float an = angle * Mathf.Deg2Rad;
            boss.t.position = (Vector3)(center + new Vector2(Mathf.Cos(an), Mathf.Sin(an)) * holdR);
        }

        // Mirror reflection of the boss across the base center. The "ghost" is
        // a wire-only visual replica of the boss, shown only while eMirror is on.
        private Vector2 MirrorPos(Vector2 center) => 2f * center - (Vector2)boss.t.position;

        /// <summary>
        /// Shows the ghost at the mirror point with the boss's rotation while eMirror is on, and
        /// hides it otherwise.
        /// </summary>
        private void UpdateGhost(Vector2 center)
        {
            if (!eMirror)
            {
                if (ghost != null && ghost.gameObject.activeSelf) ghost.gameObject.SetActive(false);
                return;
            }
            if (ghost == null)
            {
                var rend = Shapes.CreateObject("BossMirror", Shapes.Ring(boss.sides, 0.74f), Tint.Danger, 5);
                rend.sharedMaterial = Shapes.AreaMaterial(Red(0.45f));
                rend.transform.localScale = boss.t.localScale;
                ghost = rend.transform;
            }
            if (!ghost.gameObject.activeSelf) ghost.gameObject.SetActive(true);
            ghost.position = (Vector3)MirrorPos(center);
            ghost.rotation = boss.t.rotation;
        }

        /// <summary>
        /// Prunes dead hives, adds one more when below the cap and the interval has passed, then
        /// makes every hive release one minion each burst. The boss has armor 0.5 while any hive
        /// lives.
        /// </summary>
        private void UpdateHives(float dt, float k, BaseController bc, Vector2 center, float holdR)
        {
            if (EnemyManager.Instance == null) return;
            for (int i = hives.Count - 1; i >= 0; i--)
                if (hives[i] == null || !hives[i].alive || hives[i].version != hiveVersions[i]) { hives.RemoveAt(i); hiveVersions.RemoveAt(i); }
            hiveSpawnT += dt;
            // Fill up quickly at first; once full, replacements wait the replenish time.
            float interval = hivesPrimed ? hiveReplenish * k : 2.5f;
            if (hives.Count < hiveMax && hiveSpawnT >= interval)
            {
                hiveSpawnT = 0f;
                SpawnHive(bc, center, holdR);
                if (hives.Count >= hiveMax) hivesPrimed = true;
            }
            hiveBurstT += dt;
            if (hiveBurstT >= hiveBurstEvery * k)
            {
                hiveBurstT = 0f;
                hiveAlt = !hiveAlt;
                // hiveAlt flips every burst, so the hives alternate between small and normal
                // minions.
                foreach (var queen in hives) SpawnMinionAt((Vector2)queen.t.position + UnityEngine.Random.insideUnitCircle * 0.6f, hiveAlt);
            }
            SetBossArmor(hives.Count > 0, 0.5f);
        }

        private void SpawnHive(BaseController bc, Vector2 center, float holdR)
        {
            var em = EnemyManager.Instance;
            // A random base face, offset by up to ±14°, placed on the hold circle.
            float ang = (bc.SlotAngleDegrees(UnityEngine.Random.Range(0, bc.Sides)) + UnityEngine.Random.Range(-14f, 14f)) * Mathf.Deg2Rad;
            Vector2 p = center + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * holdR;
            // Each queen has 4% of the boss's max HP and twice the normal reward.
            var q = em.Spawn(6, maxHp * 0.04, Economy.EnemyReward(wave, 6) * 2, Economy.EnemyContactDamage(wave, 6), 0f, 0.95f, p);
            q.hold = true; q.minion = true; q.armored = true;
            q.rend.sharedMaterial = Shapes.AreaMaterial(new Color(1f, 0.78f, 0.24f, 1f));
            hives.Add(q); hiveVersions.Add(q.version);
            Fx.Burst(p, 8, false, 3f);
        }

        /// <summary>
        /// Discards the hives still alive, resets the fill state so the next hive phase starts with
        /// a fast fill again, and restores full damage.
        /// </summary>
        private void DiscardHives()
        {
            var em = EnemyManager.Instance;
            if (em != null)
                for (int i = 0; i < hives.Count; i++)
                    if (hives[i] != null && hives[i].alive && hives[i].version == hiveVersions[i]) em.Discard(hives[i]);
            hives.Clear(); hiveVersions.Clear(); hiveSpawnT = 0f; hivesPrimed = false;
            SetBossArmor(false, 1f);
        }

        /// <summary>
        /// Does nothing once the boss is dead. The material is swapped only when the armored state
        /// actually changes.
        /// </summary>
        private void SetBossArmor(bool on, float value)
        {
            if (boss == null || !boss.alive) return;
            boss.armor = on ? value : 1f;
            if (on != boss.armored) { boss.armored = on; boss.rend.sharedMaterial = on ? Shapes.AreaMaterial(new Color(0.78f, 0.8f, 0.88f, 1f)) : Shapes.Material(Tint.Danger); }
        }

        /// <summary>
        /// Expired jams are released first. Then, every 7 s times the cadence factor, new modules
        /// are jammed up to the allowed count.
        /// </summary>
        private void UpdateJam(float dt, float k, BaseController bc)
        {
            for (int i = jams.Count - 1; i >= 0; i--)
            {
                var j = jams[i];
                j.Left -= dt;
                if (j.M == null) { jams.RemoveAt(i); continue; }
                if (j.Left <= 0) { j.M.SetJammed(false); jams.RemoveAt(i); }
            }
            jamT += dt;
            if (jamT < 7f * k) return;
            jamT = 0f;
            // Eclipse uses its phase count, the circle boss always jams 1, and other bosses jam 2
            // at or below half HP and 1 above it.
            int want = (prof.Key == "eclipse" ? jamCount : (prof.Key == "circulo" ? 1 : ((boss.hp / maxHp).ToDouble() <= 0.5 ? 2 : 1)));
            int live = 0, jammed = 0;
            for (int i = 0; i < bc.Sides; i++) if (bc.ModuleAt(i) != null) { live++; if (bc.ModuleAt(i).Jammed) jammed++; }
            // Capped at live modules minus one, never below one, less those still jammed: 3
            // modules allow 2 jams at once, and a single module can still be jammed.
            want = Mathf.Min(want, Mathf.Max(1, live - 1) - jammed); // never jam every live module
            // Jam length: eclipse's per-phase value, 4 s for the circle boss, 5 s for others.
            float dur = prof.Key == "eclipse" ? jamLeft : (prof.Key == "circulo" ? 4f : 5f);
            for (int i = 0; i < want; i++)
            {
                // RandomLiveModule only returns unjammed modules, so no module is jammed twice.
                // The loop ends early when none are left.
                var m = RandomLiveModule(bc);
                if (m == null) break;
                m.SetJammed(true);
                jams.Add(new Jam { M = m, Left = dur });
                Fx.Float((Vector2)m.transform.position + Vector2.up * 0.8f, Loc.T("boss.jam"), Palette.Danger, true);
            }
            Sfx.PlayGame(SfxId.BossSpawn, 0.4f, false);
        }

        /// <summary>
        /// Picks uniformly among occupied, unjammed slots. Returns null when every slot is empty or
        /// jammed.
        /// </summary>
        public static SlotModule RandomLiveModule(BaseController bc)
        {
            var live = new List<SlotModule>();
            for (int i = 0; i < bc.Sides; i++)
            {
                var m = bc.ModuleAt(i);
                if (m != null && !m.Jammed) live.Add(m);
            }
            return live.Count > 0 ? live[UnityEngine.Random.Range(0, live.Count)] : null;
        }

        /// <summary>
        /// Also zeroes the jam timer, so a mode that turns back on waits a full interval before
        /// jamming again.
        /// </summary>
        private void UnjamAll()
        {
            foreach (var j in jams)
                if (j.M != null) j.M.SetJammed(false);
            jams.Clear();
            jamT = 0f;
        }

        // Nucleo: each HP phase breaks the next remaining outer triangle.
        private void BreakTriangle()
        {
            // Triangles are removed in creation order, first to last.
            if (nucleoTris.Count == 0) return;
            var tri = nucleoTris[0];
            nucleoTris.RemoveAt(0);
            if (tri == null) return;
            Fx.Burst(tri.transform.position, 18, false, 5f);
            Destroy(tri);
        }

        // A wire part attached to the body (rotates and scales with it).
        // inner: inner-radius ratio of the ring outline.
        private void Part(int sides, Vector2 localPos, float rotDeg, float scale, Color? color = null, float inner = 0.88f)
        {
            var m = Shapes.CreateObject("BossPart", Shapes.Ring(sides, inner), Tint.Danger, 5, boss.t);
            m.transform.localPosition = localPos;
            m.transform.localRotation = Quaternion.Euler(0f, 0f, rotDeg);
            m.transform.localScale = new Vector3(scale, scale, 1f);
            if (color.HasValue) m.sharedMaterial = Shapes.AreaMaterial(color.Value);
            parts.Add(m.gameObject);
        }

        // Circle boss swarm gate: the gate alternates open (4-8s) and shut
        // (4-7s); boss ships only come out while it is open.
        private float swarmGateT = 6f;
        private bool swarmGateOpen = true;

        // Returns whether ships may come out this step.
        private bool UpdateSwarmGate(float dt)
        {
            swarmGateT -= dt;
            if (swarmGateT <= 0)
            {
                swarmGateOpen = !swarmGateOpen;
                swarmGateT = swarmGateOpen ? UnityEngine.Random.Range(4f, 8f) : UnityEngine.Random.Range(4f, 7f);
                if (swarmGateOpen) minionT = 0f; // the wave fires the moment it opens
            }
            return swarmGateOpen;
        }

        // Circle boss: one ring breaks at each third of the HP; each break
        // stuns the boss, drops its shields and shrinks the body.
        private void UpdateCircleRings(float dt)
        {
            // Works out how many rings should remain and breaks one per loop pass. A single large
            // hit can break two rings in one step, and the stun is set to 3 s each time rather
            // than added up.
            double f = (boss.hp / maxHp).ToDouble();
            int targetRing = f > 0.6667 ? 3 : f > 0.3333 ? 2 : 1;
            while (ringsLeft > targetRing)
            {
                ringsLeft--;
                var gone = ringsLeft == 2 ? ringMid : ringIn;
                if (gone != null) { parts.Remove(gone); Destroy(gone); }
                // ABRUPT stall: shields gone for 3s, everything waits
                stunT = 3f;
                DiscardShields();
                // A charge in progress is cancelled and the boss jumps back to where the charge
                // began.
                if (chargeState != 0) // a charge breaks off, the boss goes back
                {
                    if (chargeMark != null) Destroy(chargeMark.gameObject);
                    chargeMark = null; chargeState = 0; boss.t.position = chargeFrom;
                }
                // A pending beam is cancelled as well, and its cooldown starts over.
                if (lineT >= 0f)
                {
                    if (line != null) Destroy(line.gameObject);
                    if (line2 != null) Destroy(line2.gameObject);
                    line = null; line2 = null; lineT = -1f; shotT = 0f;
                    shotDual = false; shotAdj = false;
                }
                Sfx.PlayGame(SfxId.BossSpawn, 0.7f, false);
                Fx.Shake(0.2f); Fx.Burst(boss.t.position, 26, false, 6f);
                Fx.Float((Vector2)boss.t.position + Vector2.up * (boss.radius + 0.9f),
                    Loc.T(ringsLeft == 2 ? "boss.circle.break1" : "boss.circle.break2"), Palette.Reward, true);
            }
            // The body shrinks toward 1, then 0.66, then 0.36 of its starting scale, at 2.5 scale
            // units per second. The hit radius follows at 0.85 of the scale.
            float target = circleS0 * (ringsLeft == 3 ? 1f : ringsLeft == 2 ? 0.66f : 0.36f);
            float s = Mathf.MoveTowards(boss.t.localScale.x, target, dt * 2.5f);
            boss.t.localScale = new Vector3(s, s, 1f);
            boss.radius = s * 0.85f;
            UpdateRingGate(dt, s);
            // remaining inner rings keep their WORLD sizes as the boss shrinks
            if (ringMid != null) { float rs = circleS0 * 0.66f / s; ringMid.transform.localScale = new Vector3(rs, rs, 1f); }
            if (ringIn != null) { float rs = circleS0 * 0.36f / s; ringIn.transform.localScale = new Vector3(rs, rs, 1f); }
        }

        // Circle boss: a rotating gap in the ring; it turns abruptly every
        // 3-5s and grows wider and faster with each broken ring.
        private void UpdateRingGate(float dt, float cur)
        {
            // Half-width of the gap: 28°, then 38°, then 50°, so the full gap is 56°, 76° or 100°.
            // It turns at 55, 70 or 90 degrees per second and changes direction every 3 to 5 s.
            float halfDeg = ringsLeft == 3 ? 28f : ringsLeft == 2 ? 38f : 50f;
            float rate = ringsLeft == 3 ? 55f : ringsLeft == 2 ? 70f : 90f;
            gapT -= dt;
            if (gapT <= 0f) { gapT = UnityEngine.Random.Range(3f, 5f); gapDir = -gapDir; }
            gapAng += gapDir * rate * dt;
            bool stunned = stunT > 0f; // broken shield: the gap closes with the ring
            // RingGate is static state that other code reads. It is switched off during the stun
            // and whenever the boss is dead.
            RingGate.Active = !stunned && boss.alive;
            // The gate radius is at least the boss radius plus 0.3, even after the body has
            // shrunk.
            RingGate.Center = (Vector2)boss.t.position; RingGate.Radius = Mathf.Max(cur * 0.97f, boss.radius + 0.3f);
            RingGate.GapDeg = gapAng; RingGate.HalfDeg = halfDeg;
            if (gapCut == null)
            {
                // Overlay pair ABOVE the rings: the cut punches through the
                // ring outlines, the rim lines draw over it.
                var cm = Shapes.CreateObject("RingGapCut", ArcMesh(halfDeg, 0.88f, 1.05f), Tint.Danger, 7);
                cm.sharedMaterial = Shapes.AreaMaterial(Palette.Background); // punch-through
                gapCut = cm.transform; gapCutMf = cm.GetComponent<MeshFilter>();
                var em = Shapes.CreateObject("RingGapEdge", ArcMesh(halfDeg, 0.78f, 0.86f), Tint.Reward, 7);
                em.sharedMaterial = Shapes.AreaMaterial(Yellow(0.7f));
                gapEdge = em.transform; gapEdgeMf = em.GetComponent<MeshFilter>();
            }
            // Meshes are assigned again every step because the gap width changes with the ring
            // count. The cache makes repeat calls cheap.
            gapCutMf.sharedMesh = ArcMesh(halfDeg, 0.88f, 1.05f);
            gapEdgeMf.sharedMesh = ArcMesh(halfDeg, 0.78f, 0.86f);
            foreach (var o in new[] { gapCut, gapEdge })
            {
                o.gameObject.SetActive(!stunned);
                o.position = boss.t.position;
                o.rotation = Quaternion.Euler(0f, 0f, gapAng);
                o.localScale = new Vector3(cur, cur, 1f);
            }
        }

        /// <summary>
        /// Builds a flat ring sector from -half to +half degrees between two radii, using one
        /// segment per 3° with at least 4 segments. With half 28 that gives 9 segments, 20 vertices
        /// and 54 triangle indices.
        /// </summary>
        private static Mesh ArcMesh(float half, float rIn, float rOut)
        {
            // Key for half 28, rIn 0.88, rOut 1.05: 280000 + 8800 + 5 = 288805.
            int key = Mathf.RoundToInt(half) * 10000 + Mathf.RoundToInt(rIn * 100f) * 100 + Mathf.RoundToInt(rOut * 100f) % 100;
            if (arcMeshes.TryGetValue(key, out var cached) && cached != null) return cached;
            int segs = Mathf.Max(4, Mathf.RoundToInt(half / 3f));
            var v = new Vector3[(segs + 1) * 2];
            var tri = new int[segs * 6];
            for (int i = 0; i <= segs; i++)
            {
                float a = Mathf.Lerp(-half, half, i / (float)segs) * Mathf.Deg2Rad;
                var u = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                v[i * 2] = u * rOut; v[i * 2 + 1] = u * rIn;
            }
            for (int i = 0; i < segs; i++)
            {
                int b = i * 2;
                // Each segment is two triangles joining the outer and inner vertices of two
                // neighboring steps.
                tri[i * 6] = b; tri[i * 6 + 1] = b + 1; tri[i * 6 + 2] = b + 2;
                tri[i * 6 + 3] = b + 2; tri[i * 6 + 4] = b + 1; tri[i * 6 + 5] = b + 3;
            }
            var mesh = new Mesh { name = "Arc", vertices = v, triangles = tri };
            mesh.RecalculateBounds();
            arcMeshes[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Adds the decorative parts for each boss key. Bosses whose key is not listed keep their
        /// plain body.
        /// </summary>
        private void BuildShape()
        {
            switch (prof.Key) // own silhouettes + wire colors
            {
                case "orbitador":
                    // Four triangles orbiting the body (see UpdateOrbitTriangles).
                    for (int i = 0; i < 4; i++)
                    {
                        Part(3, new Vector2(0f, 1.45f), 0f, 0.6f);
                        orbitTris.Add(parts[parts.Count - 1].transform);
                    }
                    break;
                case "colmena":
                    for (int i = 0; i < 6; i++) // a ring of six triangles
                    {
                        // Six triangles on a circle of radius 1.155, 60° apart starting at 120°,
                        // each turned to point outward.
                        float a = 120f + 60f * i, orb = 1.155f;
                        Part(3, new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)) * orb, a - 90f, 0.577f);
                    }
                    break;
                case "eclipse":
                    Part(48, Vector2.zero, 0f, 0.55f);
                    break;
                case "circulo":
                    // Outer ring is the body itself; middle and inner rings are
                    // parts that break away (see UpdateCircleRings).
                    circleS0 = boss.t.localScale.x;
                    boss.filter.sharedMesh = Shapes.Ring(48, 0.93f); // body stays a ring
                    Part(48, Vector2.zero, 0f, 0.66f, null, 0.92f);
                    ringMid = parts[parts.Count - 1];
                    Part(48, Vector2.zero, 0f, 0.36f, null, 0.9f);
                    ringIn = parts[parts.Count - 1];
                    break;
                case "nucleo":
                    // Three overlapping triangles at 30°, 60° and 90°. Together they make the
                    // shell that NucleoPhase breaks one piece at a time.
                    for (int i = 0; i < 3; i++) // three outer triangles...
                    { Part(3, Vector2.zero, 30f + 30f * i, 1f); nucleoTris.Add(parts[parts.Count - 1]); } // ...then the core
                    Part(6, Vector2.zero, 0f, 0.22f, Palette.Reward);
                    break;
            }
        }

        /// <summary>
        /// Called from Tick when the boss is lost and again from OnDestroy. It releases the
        /// shields, front plate, bubble, hives and jams, then destroys the ghost and body parts.
        /// </summary>
        private void Cleanup()
        {
            DiscardShields(); DiscardFront();
            DiscardBubble();
            orbitTris.Clear();
            DiscardHives();
            UnjamAll();
            if (ghost != null) { Destroy(ghost.gameObject); ghost = null; }
            foreach (var p in parts) if (p != null) Destroy(p);
            parts.Clear();
        }

        /// <summary>
        /// Small minions have half the HP, reward and contact damage, move at 1.5 speed instead of
        /// 1.25, and use a radius of 0.4. Enjambre minions also deal only 0.35 contact damage.
        /// </summary>
        private Enemy SpawnMinionAt(Vector2 p, bool small = false)
        {
            var em = EnemyManager.Instance;
            if (em == null) return null;
            double size = small ? 0.5 : 1.0;
            var w = em.Spawn(3, Economy.EnemyHp(wave, 3) * (Prestige.EnemyHpMult * size), Economy.EnemyReward(wave, 3) * (0.5 * size), Economy.EnemyContactDamage(wave, 3) * size * (prof.Key == "enjambre" ? 0.35 : 1.0), Economy.EnemySpeed(3) * (small ? 1.5f : 1.25f) * Prestige.EnemySpeedMult, small ? 0.4f : 0.69f, p);
            w.minion = true;
            return w;
        }

        /// <summary>
        /// A ring of 12 shields uses unit size. Smaller rings use CircleShieldSize.
        /// </summary>
        private float shieldSize => shieldTarget < 12 ? Economy.CircleShieldSize : 1f;

        /// <summary>
        /// The first call spawns shieldTarget shields at the boss. Every call moves the living ones
        /// evenly around the boss, prunes the shared list, and, unless the profile has timed armor,
        /// armors the boss while any shield survives.
        /// </summary>
        private void UpdateShields(float dt)
        {
            var em = EnemyManager.Instance;
            if (em == null) return;
            if (!shieldsMade)
            {
                shieldsMade = true;
                var sharedMat = Shapes.AreaMaterial(new Color(0.55f, 0.85f, 1f, 1f));
                for (int i = 0; i < shieldTarget; i++)
                {
                    Enemy s = em.Spawn(6, Economy.EnemyHpRaw(wave, 6) * (Economy.LatePower(wave) * Economy.ShieldHpMultFor(prof.Key) * Prestige.EnemyHpMult), Economy.EnemyReward(wave, 6) * 0.5, Economy.EnemyContactDamage(wave, 6), 0f, shieldSize, (Vector2)boss.t.position);
                    s.hold = true; s.shield = true; s.armored = true; s.spin = 0f;
                    s.rend.sharedMaterial = sharedMat;
                    shields.Add(s); shieldVersions.Add(s.version);
                    em.Shields.Add(s);
                }
            }
            shieldPhase += Economy.CircleShieldSpin * dt;
            int alive = 0;
            // Ring radius: the boss radius plus most of a shield's size plus a margin, so shields
            // never overlap the body.
            float r0 = boss.radius + shieldSize * 0.85f + 0.35f;
            for (int i = 0; i < shields.Count; i++)
            {
                var s = shields[i];
                if (s != null && s.alive && s.version == shieldVersions[i])
                {
                    alive++;
                    // Spacing divides by the original count, so when a shield dies its slot stays
                    // empty rather than the others closing the gap.
                    float a = (shieldPhase + 360f * i / Mathf.Max(1, shields.Count)) * Mathf.Deg2Rad;
                    s.t.position = (Vector3)((Vector2)boss.t.position + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r0);
                    s.t.rotation = Quaternion.Euler(0f, 0f, shieldPhase);
                    s.labelT.position = s.t.position;
                }
            }
            em.Shields.RemoveAll(e => e == null || !e.alive || !e.shield);
            // Bosses with a timed exposure window manage their own armor, so the shields do not
            // change it.
            if (prof.Armor < 1f) return; // only solid fronts armor themselves
            boss.armor = alive > 0 ? Economy.CircleShieldArmor : 1f; // 70% reduction while shields last
            bool armored = alive > 0;
            if (armored != boss.armored)
            {
                boss.armored = armored;
                boss.rend.sharedMaterial = armored
                    ? Shapes.AreaMaterial(new Color(0.78f, 0.8f, 0.88f, 1f))
                    : Shapes.Material(Tint.Danger);
            }
        }

        /// <summary>
        /// Discards this brain's shields and empties the manager's whole shared shield list. A
        /// shield-armored boss loses its armor here, unless hives still hold it.
        /// </summary>
        private void DiscardShields()
        {
            var em = EnemyManager.Instance;
            if (em == null) return;
            for (int i = 0; i < shields.Count; i++)
                if (shields[i] != null && shields[i].alive && shields[i].version == shieldVersions[i]) em.Discard(shields[i]);
            shields.Clear(); shieldVersions.Clear();
            em.Shields.Clear();
            // Bosses whose armor hinges on shields drop their armor with the
            // shields — otherwise the boss would stay armored forever.
            if (boss != null && boss.alive && prof.Armor >= 1f && hives.Count == 0 && boss.armored)
            { boss.armored = false; boss.armor = 1f; boss.rend.sharedMaterial = Shapes.Material(Tint.Danger); }
        }

        /// <summary>
        /// Spreads the wave across the boss's sides from a random start. With 6 sides and 4 minions
        /// the offsets are 0, 1, 3 and 4. Odd minions start at the mirror point in mirror mode.
        /// Colmena and spread mode then override the position.
        /// </summary>
        private void SpawnMinions(Vector2 center)
        {
            if (EnemyManager.Instance == null) return;
            int phase = UnityEngine.Random.Range(0, 1000);
            for (int i = 0; i < eMinionCount; i++)
            {
                int sides = Mathf.Max(3, boss.sides);
                int finalIdx = (phase + Mathf.FloorToInt(i * (float)sides / eMinionCount)) % sides;
                float sideAngle = (90f + 360f * finalIdx / sides) * Mathf.Deg2Rad;
                Vector3 local = new Vector3(Mathf.Cos(sideAngle), Mathf.Sin(sideAngle), 0f) * (boss.t.localScale.x * 1.05f);
                Vector2 p = (eMirror && (i % 2 == 1) ? MirrorPos(center) : (Vector2)boss.t.position) + (Vector2)((boss.t.rotation) * local) + UnityEngine.Random.insideUnitCircle * 0.2f;
                // Colmena minions come out just past its triangle ring, at local radius 1.8,
                // matching the triangles' angles.
                if (prof.Key == "colmena") { float a = (120f + 60f * (i % 6)) * Mathf.Deg2Rad; p = (Vector2)boss.t.TransformPoint(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 1.8f) + UnityEngine.Random.insideUnitCircle * 0.1f; }
                if (eSpread)
                {
                    // Spread mode places minions evenly around the base, starting at the boss's
                    // angle, at the boss's own distance.
                    float a = (angle + 360f * i / eMinionCount) * Mathf.Deg2Rad;
                    p = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Vector2.Distance(center, (Vector2)boss.t.position) + UnityEngine.Random.insideUnitCircle * 0.3f;
                }
                SpawnMinionAt(p);
            }
        }

        // ---------------- Attack ritual: warn (wait) -> line -> damage ----------------

        // Cannon-face index whose direction is closest to a world angle (degrees).
        private static int NearestFace(BaseController bc, float angleDegrees)
        {
            int best = 0; float bestD = 999f;
            for (int s = 0; s < bc.Sides; s++)
            {
                float d = Mathf.Abs(Mathf.DeltaAngle(angleDegrees, bc.SlotAngleDegrees(s)));
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }

        /// <summary>
        /// Mirror mode jumps to the face opposite. Artillero steps one face either way. Every other
        /// boss picks randomly among faces at least 60° away, falling back to the next face.
        /// </summary>
        private float RandomFaceAngle(Vector2 center)
        {
            var bc = BaseController.Instance;
            // Mirror: jump to the face opposite the current one.
            if (eMirror) return bc.SlotAngleDegrees(NearestFace(bc, angle + 180f));
            // Artillero: walk one face per relocation, in either direction.
            if (prof.Key == "artillero")
            {
                int cf = NearestFace(bc, angle);
                int dir = UnityEngine.Random.value < 0.5f ? 1 : -1;
                // The double modulo wraps negative indices: face 0 stepping -1 on 6 sides gives
                // ((-1 % 6) + 6) % 6 = 5.
                return bc.SlotAngleDegrees(((cf + dir) % bc.Sides + bc.Sides) % bc.Sides);
            }
            // Any other boss: a random face at least 60° away, else the next face.
            var cands = new List<float>();
            for (int s = 0; s < bc.Sides; s++)
            {
                float f = bc.SlotAngleDegrees(s);
                if (Mathf.Abs(Mathf.DeltaAngle(angle, f)) >= 60f) cands.Add(f);
            }
            return cands.Count > 0 ? cands[UnityEngine.Random.Range(0, cands.Count)]
                : bc.SlotAngleDegrees((NearestFace(bc, angle) + 1) % bc.Sides);
        }

        /// <summary>
        /// Sets the glide endpoints, puts the warning ring at the destination, and enters Warn. The
        /// glide itself starts in Tick once the warning time has passed.
        /// </summary>
        private void StartRelocate(Vector2 center, float holdR)
        {
            fromAngle = angle;
            toAngle = RandomFaceAngle(center);
            Vector2 dest = center + new Vector2(Mathf.Cos(toAngle * Mathf.Deg2Rad), Mathf.Sin(toAngle * Mathf.Deg2Rad)) * holdR;

            bool radar = GameState.Instance != null && GameState.Instance.Mods.Radar;

            // The warning ring always marks the destination. With the Radar unit
            // bought, it turns YELLOW and also traces the arc the boss will take.
            var rend = Shapes.CreateObject("BossRelocateWarn", Shapes.Ring(48, 0.88f), radar ? Tint.Reward : Tint.Danger, 6);
            rend.sharedMaterial = Shapes.AreaMaterial(radar ? Yellow(0.6f) : Red(0.6f));
            rend.transform.position = (Vector3)dest;
            // The warning ring is 1.15 times the boss radius, so it outlines where the body will
            // land.
            float ds = boss.radius * 1.15f;
            rend.transform.localScale = new Vector3(ds, ds, 1f);
            ring = rend.transform;

            // Arc marker walks the same circle arc the glide will follow.
            if (radar) moveMark = MakeArcMarker(center, holdR, fromAngle, toAngle);

            stage = Stage.Warn;
            stageT = 0f;
        }

        // Gold tint for move warnings.
        private static Color Yellow(float a) => new Color(1f, 0.78f, 0.24f, a);

        // Small triangles along a straight path.
        private static Transform MakeMarker(Vector2 from, Vector2 to)
        {
            var root = new GameObject("BossMoveMarker").transform;
            Vector2 d = to - from;
            int count = Mathf.Max(2, Mathf.RoundToInt(d.magnitude / 0.9f));
            float rot = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - 90f;
            for (int i = 0; i < count; i++)
            {
                var m = Shapes.CreateObject("MoveTri", Shapes.Polygon(3), Tint.Reward, 6, root);
                m.sharedMaterial = Shapes.AreaMaterial(Yellow(0.85f));
                m.transform.position = (Vector3)(from + d * ((i + 0.5f) / count));
                m.transform.rotation = Quaternion.Euler(0f, 0f, rot);
                m.transform.localScale = new Vector3(0.26f, 0.26f, 1f);
            }
            return root;
        }

        // Arc version for Radar-bought move warnings: triangles along the same
        // circle arc the boss will glide through.
        private static Transform MakeArcMarker(Vector2 center, float radius, float fromDeg, float toDeg)
        {
            var root = new GameObject("BossMoveMarker").transform;
            float delta = Mathf.DeltaAngle(fromDeg, toDeg);
            float arc = Mathf.Abs(delta) * Mathf.Deg2Rad * radius;
            int count = Mathf.Max(2, Mathf.RoundToInt(arc / 0.9f));
            float sign = delta >= 0f ? 1f : -1f; // tip leads the travel direction
            for (int i = 0; i < count; i++)
            {
                float a = fromDeg + delta * ((i + 0.5f) / count);
                float rad = a * Mathf.Deg2Rad;
                var m = Shapes.CreateObject("MoveTri", Shapes.Polygon(3), Tint.Reward, 6, root);
                m.sharedMaterial = Shapes.AreaMaterial(Yellow(0.85f));
                m.transform.position = (Vector3)(center + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * radius);
                // Points each triangle along the tangent in the direction of travel, turning it by
                // half a turn for clockwise moves.
                m.transform.rotation = Quaternion.Euler(0f, 0f, a + 90f * sign - 90f);
                m.transform.localScale = new Vector3(0.26f, 0.26f, 1f);
            }
            return root;
        }

        private Transform moveMark;

        /// <summary>
        /// Both the ring and the arc marker may be missing. Each is checked and its reference
        /// cleared.
        /// </summary>
        private void ClearMoveWarn()
        {
            if (ring != null) Destroy(ring.gameObject);
            ring = null;
            if (moveMark != null) Destroy(moveMark.gameObject);
            moveMark = null;
        }

        // Blindado: one attached front plate that tracks the base center.
        // Charges: warn, dash at a base face, then return.
        private int chargeState;       // 0 cruising, 1 warn, 2 dashing, 3 returning
        private float chargeT;
        private float chargeClock;
        private Vector2 chargeFrom;
        private Vector2 chargeStop;
        private Vector2 chargeDashFrom;
        private Transform chargeMark;

        private Enemy front;
        private float ringShipT;
        private int frontVersion;
        private float frontAng;
        private bool frontInit;
        /// <summary>
        /// Respawns the plate whenever it is gone, places it in front of the boss, and turns it
        /// toward the heading at 540 degrees per second. The boss is exposed (armor 2) only while
        /// the plate points more than 90° away from the base center.
        /// </summary>
        private void FrontShieldStep(float dt, Vector2 center)
        {
            var em = EnemyManager.Instance;
            if (em == null) return;
            float size = boss.t.localScale.x * 0.7f;

            if (front == null || !front.alive || front.version != frontVersion)
            {
                // The plate gives no reward and deals no contact damage. Its HP matches a normal
                // wave enemy.
                front = em.Spawn(3, Economy.EnemyHp(wave, 3), Economy.EnemyReward(wave, 3) * 0, Economy.EnemyContactDamage(wave, 3) * 0, 0f, size, (Vector2)boss.t.position);
                front.hold = true; front.shield = true; front.eternal = true; front.spin = 0f;
                front.filter.sharedMesh = Shapes.Ring(3, 0.62f); // plate wire = a triangle
                front.rend.sharedMaterial = Shapes.AreaMaterial(new Color(0.78f, 0.8f, 0.88f, 1f));
                front.labelT.gameObject.SetActive(false);
                frontVersion = front.version;
                em.Shields.Add(front);
                frontInit = false;
            }

            // Heading: toward the base center; reversed while returning from a charge.
            Vector2 toCenter = center - (Vector2)boss.t.position;
            float centerAng = Mathf.Atan2(toCenter.y, toCenter.x) * Mathf.Rad2Deg;
            // While returning from a charge the plate turns away from the base, which exposes the
            // back, as the back-open text announces.
            float heading = chargeState == 3 ? centerAng + 180f : centerAng;
            if (!frontInit) { frontAng = centerAng; frontInit = true; }
            frontAng = Mathf.MoveTowardsAngle(frontAng, heading, 540f * dt);
            Vector2 dir = new Vector2(Mathf.Cos(frontAng * Mathf.Deg2Rad), Mathf.Sin(frontAng * Mathf.Deg2Rad));
            front.t.position = (Vector3)((Vector2)boss.t.position + dir * (boss.radius + 0.3f + size * 0.4f));
            front.t.rotation = Quaternion.Euler(0f, 0f, frontAng - 90f);
            front.t.localScale = new Vector3(size, size, 1f);
            front.labelT.position = front.t.position;
            // During the charge warning the plate blinks, visible 60% of each sixth of a second.
            front.rend.enabled = chargeState != 1 || Mathf.Repeat(Time.time * 6f, 1f) < 0.6f;
            // Plate turned away from the base: the core is exposed.
            bool exposed = Mathf.Abs(Mathf.DeltaAngle(frontAng, centerAng)) > 90f;
            boss.armor = exposed ? 2f : 1f;
            boss.armored = false;
            em.Shields.RemoveAll(e => e == null || !e.alive || !e.shield);
        }

        private void DiscardFront()
        {
            var em = EnemyManager.Instance;
            if (em != null && front != null && front.alive && front.version == frontVersion)
            { em.Discard(front); em.Shields.RemoveAll(e => e == null || !e.alive || !e.shield); }
            front = null;
        }

        // Charger attack: telegraphs a straight dash at the nearest base face,
        // dashes in, hits, then returns to where it started.
        private bool ChargeStep(float dt, float k, BaseController bc, Vector2 center, float holdR)
        {
            float ce = chargeEvery > 0 ? chargeEvery : eShotEvery;
            if (chargeState == 0)
            {
                if (stage != Stage.Idle) { chargeClock = 0f; return false; }
                chargeClock += dt;
                if (chargeClock < ce * k) return false;
                chargeClock = 0f;
                // Aim at the base face nearest to the boss.
                Vector2 rel = (Vector2)boss.t.position - center;
                float af = bc.SlotAngleDegrees(NearestFace(bc, Mathf.Atan2(rel.y, rel.x) * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                Vector2 outward = new Vector2(Mathf.Cos(af), Mathf.Sin(af));
                // Distance from the center to the middle of a face: for a hexagon of radius 2 that
                // is 2 × cos 30° ≈ 1.732.
                float reach = bc.Radius * Mathf.Cos(Mathf.PI / bc.Sides); // to the face
                shotTarget = center + outward * reach;
                chargeFrom = (Vector2)boss.t.position;
                // The dash stops at the hold radius or just outside the base's contact radius,
                // whichever is nearer.
                chargeStop = center + outward * Mathf.Min(holdR, bc.ContactRadius + boss.radius + 0.2f); // never inside the base
                chargeMark = MakeMarker(chargeFrom, chargeStop);
                chargeState = 1; chargeT = 0f;
                Fx.Float(chargeFrom + Vector2.up * (boss.radius + 0.9f), Loc.T("boss.charge.warn"), Palette.Reward, true);
                return true;
            }
            chargeT += dt;
            float warn = chargeWarn > 0f ? chargeWarn : eShotWarn;
            switch (chargeState)
            {
                case 1: // telegraph: pull BACK from the aim line first
                    float tk = Mathf.Clamp01(chargeT / warn);
                    // During the warning the boss eases backward, away from the target, by up to
                    // 0.7 units.
                    boss.t.position = (Vector3)(chargeFrom + (chargeFrom - chargeStop).normalized * (0.7f * tk * tk));
                    if (chargeT >= warn)
                    {
                        chargeState = 2; chargeT = 0f; chargeDashFrom = (Vector2)boss.t.position;
                        if (chargeMark != null) Destroy(chargeMark.gameObject);
                        chargeMark = null;
                    }
                    break;
                case 2: // dash in and hit
                    // The dash takes 0.4 s and speeds up as it goes. On arrival it deals a quarter
                    // of the base's max HP to the targeted face.
                    float dk = Mathf.Clamp01(chargeT / 0.4f);
                    boss.t.position = (Vector3)Vector2.Lerp(chargeDashFrom, chargeStop, dk * dk);
                    if (dk >= 1f)
                    {
                        bc.TakeDamage(bc.MaxHp * 0.25, shotTarget);
                        Fx.Shake(0.2f); Fx.Burst(chargeStop, 12, false, 3f);
                        Sfx.PlayGame(SfxId.BossSpawn, 0.6f, false);
                        chargeState = 3; chargeT = 0f;
                        if (prof.Key == "blindado")
                            Fx.Float(chargeStop + Vector2.up * (boss.radius + 0.9f), Loc.T("boss.back.open"), Palette.Reward, true);
                    }
                    break;
                case 3: // go back to the orbit
                    // The return takes 2 s with smoothstep easing. After that the charge clock
                    // starts again from zero.
                    float rk = Mathf.Clamp01(chargeT / 2f);
                    boss.t.position = (Vector3)Vector2.Lerp(chargeStop, chargeFrom, rk * rk * (3f - 2f * rk));
                    if (rk >= 1f) { chargeState = 0; chargeClock = 0f; }
                    break;
            }
            return true;
        }

        // Beam warning: a line from the boss to the base center, aimed at the
        // nearest face; mirror and adjacent modes add a second beam.
        private void StartShot(BaseController bc, Vector2 center)
        {
            Vector2 rel = (Vector2)boss.t.position - center;
            float relDeg = Mathf.Atan2(rel.y, rel.x) * Mathf.Rad2Deg;
            float af = bc.SlotAngleDegrees(NearestFace(bc, relDeg)) * Mathf.Deg2Rad;
            float reach = bc.Radius * Mathf.Cos(Mathf.PI / bc.Sides);
            shotTarget = center + new Vector2(Mathf.Cos(af), Mathf.Sin(af)) * reach;
            lineEnd = center;
            var warnLine = Shapes.CreateObject("BossShotWarn", Shapes.Barrel(), Tint.Danger, 6);
            warnLine.sharedMaterial = Shapes.AreaMaterial(Red(0.55f));
            line = warnLine.transform;
            AddBeamGlow(line);
            shotDual = eMirror;
            // The adjacent beam only applies when mirror mode is off and the base has more than
            // one side.
            shotAdj = eAdjRay && !eMirror && bc.Sides > 1;
            if (shotAdj)
            {
                shotDual = true;
                float a2 = bc.SlotAngleDegrees(SecondFace(bc, relDeg)) * Mathf.Deg2Rad;
                shotTarget2 = center + new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * reach;
                var warn2 = Shapes.CreateObject("BossShotWarn2", Shapes.Barrel(), Tint.Danger, 6);
                warn2.sharedMaterial = Shapes.AreaMaterial(Red(0.55f));
                line2 = warn2.transform;
                AddBeamGlow(line2);
            }
            else if (shotDual)
            {
                float a2 = bc.SlotAngleDegrees(NearestFace(bc, relDeg + 180f)) * Mathf.Deg2Rad;
                shotTarget2 = center + new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * reach;
                var warn2 = Shapes.CreateObject("BossShotWarn2", Shapes.Barrel(), Tint.Danger, 6);
                warn2.sharedMaterial = Shapes.AreaMaterial(Red(0.55f));
                line2 = warn2.transform;
                AddBeamGlow(line2);
            }
            lineT = 0f;
            shotT = 0f;
            UpdateLine();
        }

        /// <summary>
        /// Places the object at `from`, turns its local up axis along from-to-to, and stretches its
        /// Y scale to the distance.
        /// </summary>
        private static void PlaceLine(Transform t, Vector2 from, Vector2 to, float w)
        {
            Vector2 d = to - from;
            t.position = (Vector3)from;
            t.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - 90f);
            t.localScale = new Vector3(w, d.magnitude, 1f);
        }

        // The warning lines thicken as the shot nears.
        private void UpdateLine()
        {
            if (line == null) return;
            // Width grows from 0.05 to 0.12 as the warning runs.
            float w = 0.05f + 0.07f * Mathf.Clamp01(lineT / eShotWarn);
            PlaceLine(line, (Vector2)boss.t.position, lineEnd, w);
            if (line2 != null)
                PlaceLine(line2, shotAdj ? (Vector2)boss.t.position : 2f * lineEnd - (Vector2)boss.t.position, shotAdj ? shotTarget2 : lineEnd, w);
        }

        /// <summary>
        /// The glow children are scaled relative to the beam, so they are 5 and 2.4 times its width
        /// and always the same length.
        /// </summary>
        private static void AddBeamGlow(Transform beam)
        {
            var wide = Shapes.CreateObject("BeamGlowWide", Shapes.Barrel(), Tint.Danger, 5, beam);
            wide.sharedMaterial = Shapes.AreaMaterial(new Color(1f, 0.2f, 0.2f, 0.17f));
            wide.transform.localScale = new Vector3(5f, 1f, 1f);
            var mid = Shapes.CreateObject("BeamGlowMid", Shapes.Barrel(), Tint.Danger, 5, beam);
            mid.sharedMaterial = Shapes.AreaMaterial(new Color(1f, 0.55f, 0.45f, 0.32f));
            mid.transform.localScale = new Vector3(2.4f, 1f, 1f);
        }

        /// <summary>
        /// A standalone line that destroys itself after `life` seconds. It keeps no reference in
        /// any brain.
        /// </summary>
        public static void SpawnLine(Vector2 from, Vector2 to, float width, float life, Color color)
        {
            var m = Shapes.CreateObject("WaveLine", Shapes.Barrel(), Tint.Danger, 6);
            m.sharedMaterial = Shapes.AreaMaterial(color);
            PlaceLine(m.transform, from, to, width);
            Destroy(m.gameObject, life);
        }

        private static void SpawnShotFlash(Vector2 from, Vector2 to)
        {
            var m = Shapes.CreateObject("BossShotFlash", Shapes.Barrel(), Tint.Danger, 7);
            m.sharedMaterial = Shapes.AreaMaterial(new Color(1f, 0.92f, 0.88f, 0.95f));
            PlaceLine(m.transform, from, to, 0.22f);
            AddBeamGlow(m.transform);
            Destroy(m.gameObject, 0.22f);
        }

        /// <summary>
        /// Flashes and destroys the warning lines, then damages shotTarget, plus shotTarget2 for
        /// dual beams. Espejo from phase 2 keeps its second line and fires it a second later
        /// through mirrorDelayT in Tick.
        /// </summary>
        private void FireShot(BaseController bc)
        {
            SpawnShotFlash((Vector2)boss.t.position, lineEnd);
            // Espejo from phase 2: the mirrored beam fires a second later.
            bool delayed = shotDual && !shotAdj && mPhase >= 2 && prof.Key == "espejo";
            if (shotDual && !delayed)
            {
                if (shotAdj) SpawnShotFlash((Vector2)boss.t.position, shotTarget2);
                else SpawnShotFlash(2f * lineEnd - (Vector2)boss.t.position, lineEnd);
            }
            if (delayed)
            {
                mirrorOrigin2 = 2f * lineEnd - (Vector2)boss.t.position;
                if (line2 != null) PlaceLine(line2, mirrorOrigin2, lineEnd, 0.12f);
                mirrorDelayT = 1f;
            }
            if (line != null) Destroy(line.gameObject);
            if (line2 != null && !delayed) Destroy(line2.gameObject);
            line = null;
            if (!delayed) line2 = null;
            lineT = -1f;
            // Damage is a fraction of the base's max HP when ePct is set, and otherwise scaled
            // contact damage.
            BigNumber dmg = ePct > 0f ? bc.MaxHp * ePct : Economy.EnemyContactDamage(wave, 6) * eShotMult;
            bc.TakeDamage(dmg, shotTarget);
            if (shotDual && !delayed) bc.TakeDamage(dmg, shotTarget2);
            shotDual = false;
            shotAdj = false;
        }
    }
}

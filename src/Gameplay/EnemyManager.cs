using System.Collections.Generic;
using System.Diagnostics;
using Perimetro.Core;
using Perimetro.UI;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Perimetro.Gameplay
{
    public class EnemyManager : MonoBehaviour
    {
        // Fuente del daño en curso (índice en DealtBy); Damage la consume y la pone a 0.
        public static int Src;
        public static readonly double[] DealtBy = new double[3];

        public readonly List<Enemy> Active = new List<Enemy>(1024);
        readonly Stack<Enemy> pool = new Stack<Enemy>(1024);
        public readonly List<Enemy> Shields = new List<Enemy>(8);
        public static EnemyManager Instance { get; private set; }
        Transform root;

        // El número de encima es un GameObject TextMesh aparte (no hijo del poly: escalar
        // el poly deformaría la letra). Por encima de este número de enemigos se ocultan.
        public const int MaxLabeled = 120;
        // Fracción del hueco interior del anillo que ocupa el número.
        public const float ThinInner = 0.88f;
        // Límites del characterSize del número.
        const float MaxCs = 0.085f;
        const float MinCs = 0.055f;

        bool auraWasOn;

        void Awake()
        {
            Instance = this;
            root = new GameObject("Enemies").transform;
            root.SetParent(transform, false);
        }

        Enemy Create()
        {
            var r = Shapes.CreateObject("Enemy", Shapes.Ring(3, 0.74f), Tint.Danger, 5, root);
            var e = new Enemy { go = r.gameObject, t = r.transform, filter = r.GetComponent<MeshFilter>(), rend = r };
            var tGo = new GameObject("HP", typeof(TextMesh));
            tGo.transform.SetParent(root, false);
            e.labelT   = tGo.transform;
            e.label    = tGo.GetComponent<TextMesh>();
            e.label.font      = UiKit.Font;
            e.label.fontSize  = 64;
            e.label.characterSize = MaxCs;
            e.label.anchor    = TextAnchor.MiddleCenter;
            e.label.alignment = TextAlignment.Center;
            e.label.color     = Palette.Shape;
            e.labelRenderer = tGo.GetComponent<MeshRenderer>();
            e.labelRenderer.sharedMaterial = e.label.font.material;
            // ENCIMA del ring (5) y del orbitador (6).
            e.labelRenderer.sortingOrder = 7;
            tGo.SetActive(false);
            return e;
        }

        void ShowHp(Enemy e)
        {
            if (e.label == null) return;
            string s = e.hp.ToWholeString();
            // Comparing the string first avoids rebuilding the TextMesh and refitting its size
            // when the value shown hasn't changed.
            if (s == e.shown) return;            // sin cambios: no toques el TextMesh
            e.shown = s;
            e.label.text = s;
            FitLabelSize(e, s);                  // ajusta el tamaño POR-BOLA, no el global
        }

        // Ancho medido glifo a glifo (no caracteres×ancho medio).
        static readonly Dictionary<char, float> advances = new Dictionary<char, float>();
        // Avance EN PÍXELES del glifo a tamaño 64; 35 si no hay fuente o glifo.
        static float AdvancePx(char c)
        {
            // Advances, including the 35 fallback, are cached per character for the rest of the
            // run.
            if (advances.TryGetValue(c, out float v)) return v;
            v = 35f;
            Font f = UiKit.Font;
            if (f != null)
            {
                f.RequestCharactersInTexture(c.ToString(), 64);
                if (f.GetCharacterInfo(c, out CharacterInfo ci, 64)) v = ci.advance;
            }
            advances[c] = v;
            return v;
        }

        // Media diagonal del texto (ancho sumado de los glifos y alto fijo), por unidad de characterSize.
        static float HalfDiagonal(string text)
        {
            float w = 0f;
            for (int i = 0; i < text.Length; i++) w += AdvancePx(text[i]);
            // Pixel advances at size 64 times 0.1 give the world width at characterSize 1. H is
            // the fixed line height in the same units.
            w *= 0.1f;
            const float H = 4.608f;
            return 0.5f * Mathf.Sqrt(w * w + H * H);
        }

        // Radio del hueco: apotema del interior del polígono.
        static float HollowRadius(Enemy e)
        {
            // Bosses are measured with 0.74, others with ThinInner, which matches the ring mesh
            // Spawn assigns. Fewer than 3 sides counts as a triangle.
            float inner = e.boss ? 0.74f : ThinInner;
            return e.t.localScale.x * inner * Mathf.Cos(Mathf.PI / Mathf.Max(3, e.sides));
        }

        void FitLabelSize(Enemy e, string text)
        {
            // Example: "123" at 35 px per glyph gives a half diagonal of about 5.73. A triangle of
            // size 0.69 has a hole radius of 0.69 × 0.88 × cos 60° ≈ 0.304, so cs ≈ 0.88 × 0.304 /
            // 5.73 ≈ 0.047, inside [0.03, MaxCs].
            float cs = Mathf.Clamp(ThinInner * HollowRadius(e) / HalfDiagonal(text), 0.03f, MaxCs);
            if (Mathf.Abs(e.label.characterSize - cs) > 0.001f) e.label.characterSize = cs;
        }

        // Si el número, al tamaño mínimo, desborda el hueco, la bola CRECE (≤1,6×)
        // y se reajusta el tamaño de la letra.
        void GrowToFitLabel(Enemy e)
        {
            string text = e.shown ?? e.hp.ToWholeString();
            // This is the hole radius the text needs at MinCs. In the example above it is 5.73 ×
            // 0.055 / 0.88 ≈ 0.358.
            float needR = HalfDiagonal(text) * MinCs / ThinInner;
            float holeR = HollowRadius(e);
            if (holeR >= needR) return;
            // Example: 0.358 / 0.304 grows the triangle 1.18×, after which FitLabelSize lands on
            // MinCs. Above the 1.6 cap the text still overflows, and the size is only clamped at
            // 0.03.
            float grow = Mathf.Min(1.6f, needR / holeR);
            e.t.localScale = new Vector3(e.t.localScale.x * grow, e.t.localScale.y * grow, 1f);
            e.radius *= grow;
            FitLabelSize(e, text);
        }

        // Escala uniforme del anillo para que el número quepa. sampleFrac: mide con una
        // MUESTRA de la vida (fracción de la vida actual).
        public void FitLabel(Enemy e, float innerFrac = 1f, double sampleFrac = 1d)
        {
            if (e == null || e.label == null || e.labelRenderer == null) return;

            string whole = e.hp.ToWholeString();
            e.label.text = sampleFrac < 1d ? (e.hp * sampleFrac).ToWholeString() : whole;
            // Width is measured on the sample text, then the full number is restored below.
            // Near-zero bounds fall back to 0.33 per character.
            float w = e.labelRenderer.bounds.size.x;
            if (w < 0.001f) w = e.label.text.Length * 0.33f;

            e.shown = whole;
            e.label.text = whole;
            float limit = e.t.localScale.x * innerFrac * 1.4f;
            if (w <= limit) return;
            // Example: scale 1 and innerFrac 1 give limit 1.4. A label 2.8 wide asks for 2× but
            // grows only 1.5×, and radius follows the scale.
            float grow = Mathf.Min(w / limit, 1.5f);
            e.t.localScale = new Vector3(e.t.localScale.x * grow, e.t.localScale.y * grow, 1f);
            e.radius *= grow;
        }

        // Hijos de una nave que se parte
        void SplitShip(Enemy e, int count, int sidesDrop)
        {
            int w = GameState.Instance.Wave;
            int sides = Mathf.Max(3, e.sides - sidesDrop);
            // Children get 80% of the wave hp for their reduced sides and half the reward. Sides
            // never go below 3.
            BigNumber hp = Economy.EnemyHp(w, sides) * Prestige.EnemyHpMult * 0.8, reward = Economy.EnemyReward(w, sides) * 0.5;
            Vector2  p  = e.t.position;
            for (int i = 0; i < count; i++)
            {
                // Example: count 2 places children at 45° and 225°, 0.6 from the parent.
                float a = (360f * i / count + 45f) * Mathf.Deg2Rad;   // repartidos, desplazados 45°
                Spawn(sides, hp, reward, Economy.EnemyContactDamage(w, sides), Economy.EnemySpeed(sides) * 1.1f * Prestige.EnemySpeedMult, 0.45f + 0.08f * sides,
                      p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.6f);
            }
        }

        // --- Minas, orbitadores, hijas y curación ---------------------------------------

        public const float MineFuse = 3f, MineDamagePct = 0.05f;
        public const float MinelayerEvery = 6f;
        public const int MaxMinesPerLayer = 3;
        public const float OrbitalSpeed = 1.6f, OrbitalFireEvery = 5f;
        public const int MaxDaughters = 8;
        public const float DaughterEvery = 3f;
        public const float HealRadius = 4.47f;
        public const float ShielderRadius = 3.5f;
        public static readonly Color MineColor = new Color(0.96f, 0.9f, 0.72f, 1f);

        void LayMine(Enemy layer)
        {
            // Only live mines this layer placed are counted. At 3, no more are laid until one is
            // gone.
            int mines = 0;
            for (int i = 0; i < Active.Count; i++)
                if (Active[i].mine && Active[i].mother == layer) mines++;
            if (mines >= MaxMinesPerLayer) return;

            int w = GameState.Instance.Wave;
            Enemy m = Spawn(4, Economy.EnemyHp(w, 3) * (1.2 * Prestige.EnemyHpMult),
                Economy.EnemyReward(w, 3) * 0.3,
                Economy.EnemyContactDamage(w, 3), 1.8f * Prestige.EnemySpeedMult, 0.5f,
                layer.t.position);
            if (m == null) return;
            m.mine  = true;
            m.fuse  = MineFuse;
            m.mother = layer;
            m.armored = true;           // conserva su color: no la tiñe la ralentización
            m.rend.sharedMaterial = Shapes.AreaMaterial(MineColor);
            Fx.Burst(layer.t.position, 6, false, 2.5f);
        }

        void SpawnDaughter(Enemy m)
        {
            int n = 0;
            for (int i = 0; i < Active.Count; i++) if (Active[i].mother == m) n++;
            int w = GameState.Instance != null ? GameState.Instance.Wave : 100;
            // The cap rises by one every 12 waves: wave 24 allows 4 daughters, and wave 72 and
            // later allow 8. Every live enemy with this mother counts.
            if (n >= Mathf.Clamp(2 + w / 12, 2, MaxDaughters)) return;

            Enemy d = WaveSpawner.SpawnAtRing(GameState.Instance.Wave, 4, null, 2.5f, 0.9f, 0.9f);
            if (d == null) return;
            d.mother = m;
            // 45% become ranged 3, 30% become shielders (trait 2) that skip the firing setup, and
            // 25% become ranged 1 snipers.
            float r = Random.value;
            if (r < 0.45f)
            {
                WaveSpawner.MakeRanged(d, 3, WaveSpawner.TraitColor(3));
            }
            else if (r < 0.75f)
            {
                d.trait = 2; d.armored = true;
                d.rend.sharedMaterial = Shapes.AreaMaterial(WaveSpawner.TraitColor(2));
                return;
            }
            else
            {
                WaveSpawner.MakeRanged(d, 1, WaveSpawner.SniperColor);
            }
            // The upper bound is floored at 5, so the range never empties when the cannon range is
            // short.
            d.stopDist = Random.Range(4.5f, Mathf.Max(5f, Cannon.SharedRange - 1.5f));
            d.fireT = Random.Range(1f, 3f);
            Fx.Burst(m.t.position, 8, true, 2.5f);
        }

        // Lanza dos triángulos pequeños junto al enemigo.
        void LaunchSmall(Enemy e)
        {
            int w = GameState.Instance.Wave;
            Vector2 p = e.t.position;
            for (int i = 0; i < 2; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                Spawn(3, Economy.EnemyHp(w, 3) * (0.6 * Prestige.EnemyHpMult), Economy.EnemyReward(w, 3) * 0.5,
                      Economy.EnemyContactDamage(w, 3), Economy.EnemySpeed(3) * 1.15f * Prestige.EnemySpeedMult, 0.45f + 0.08f * 3,
                      p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.9f);
            }
            Fx.Burst(p, 6, true, 2.5f);
        }

        // Se parte en 10 piezas con dos lados menos, en corona.
        void SplitElite(Enemy e)
        {
            int w = GameState.Instance.Wave;
            int sides = Mathf.Max(3, e.sides - 2);
            Vector2 p = e.t.position;
            for (int i = 0; i < 10; i++)
            {
                // Ten pieces sit 36° apart starting at 18°, one unit out. Each pays the full
                // reward for its sides.
                float a = (36f * i + 18f) * Mathf.Deg2Rad;
                Spawn(sides, Economy.EnemyHp(w, sides) * Prestige.EnemyHpMult, Economy.EnemyReward(w, sides),
                      Economy.EnemyContactDamage(w, sides), Economy.EnemySpeed(sides) * 1.2f * Prestige.EnemySpeedMult,
                      0.45f + 0.08f * sides,
                      p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 1f);
            }
            Fx.Burst(p, 24, true, 5f);
        }

        public Enemy Spawn(int sides, BigNumber hp, BigNumber reward, BigNumber contactDamage,
                           float speed, float size, Vector2 position)
        {
            // Pooled enemies carry every field from their last life, so each one is reset below. A
            // new field on Enemy needs a reset here too.
            Enemy e = pool.Count > 0 ? pool.Pop() : Create();
            e.sides  = sides; e.hp = hp; e.reward = reward; e.contactDamage = contactDamage;
            e.speed  = speed; e.slowFactor = 1f; e.slowUntil = 0f; e.pauseT = 0f; e.pauseAt = 0f;
            e.siegeT = 0f;
            if (e.slowTint || e.armored) { e.slowTint = false; e.rend.sharedMaterial = Shapes.Material(Tint.Danger); }  // no se hereda el color de una bola anterior
            e.boss = false; e.hold = false; e.armor = 1f;
            e.armored = false; e.shield = false; e.minion = false; e.eternal = false;
            e.rend.enabled = true;
            e.ranged = 0; e.aimShown = false; e.elite = 0;
            e.mother = null; e.orbitDir = 1f;
            e.mine = false; e.fuse = 0f; e.healT = 0f; e.selfHeals = 0; e.maxHp = hp; e.trait = 0;
            e.auraOn = false; e.noHitT = 0f;
            e.radius = size * 0.85f;                     // el trazado no toca el borde del poly
            e.spin = Random.Range(-40f, 40f);
            e.filter.sharedMesh = Shapes.Ring(sides, ThinInner);
            e.t.position = position;
            e.t.localScale = new Vector3(size, size, 1f);
            e.t.rotation   = Quaternion.Euler(0, 0, Random.value * 360f);
            e.alive = true;
            // version changes on every spawn, so code holding a reference can tell a recycled
            // object from the one it saw.
            e.version++;
            // index is the slot Add is about to fill. Release relies on it for the swap-remove.
            e.index = Active.Count;
            Active.Add(e);
            e.go.SetActive(true);
            e.shown = null;          // obligar a ShowHp a reescribir (el TextMesh puede estar recién creado)
            ShowHp(e);
            GrowToFitLabel(e);          // si el número desborda el hueco de su sides, la bola crece (≤1.6×)
            // The label is not a child, so its position is copied here and after every move.
            e.labelT.position = position;
            e.labelT.gameObject.SetActive(labelsOn);
            return e;
        }

        // Los números se muestran solo mientras haya como mucho MaxLabeled enemigos.
        bool labelsOn = true;

        void Release(Enemy e)
        {
            // swap-remove O(1)
            int i = e.index;
            // Order is not kept. Example: releasing A from [A,B,C] gives [C,B] with C.index 0.
            // Only alive enemies may be released, and Discard checks that.
            Enemy last = Active[Active.Count - 1];
            Active[i] = last; last.index = i;
            Active.RemoveAt(Active.Count - 1);

            e.alive = false;
            e.go.SetActive(false);
            if (e.labelT != null) e.labelT.gameObject.SetActive(false);
            pool.Push(e);
        }

        // Quite silencioso: no es una baja: no hay número, ni moneda, ni sacudida, ni kills.
        public void Discard(Enemy e) { if (e != null && e.alive) Release(e); }

        public void Damage(Enemy e, BigNumber amount, float loot = 1f, bool ignoreArmor = false)
        {
            // The source index is read and reset before any early return, so every call consumes
            // exactly one Src. It must be 0, 1 or 2 to index DealtBy.
            int src = Src; Src = 0;
            // Dead and eternal enemies ignore damage entirely, and nothing is counted for them.
            if (!e.alive || e.eternal) return;
            e.noHitT = 0f;   // reinicia la espera de la regeneración
            // Armor above 1 always multiplies the damage; armor below 1 applies unless ignoreArmor
            // is set. Example: aura armor 0.5 turns 100 into 50, or leaves 100 with ignoreArmor.
            if (e.armor != 1f) { if (e.armor > 1f || !ignoreArmor) amount *= e.armor; }  // ignoreArmor atraviesa solo la reducción
            // Cuenta lo que SÍ bajó la vida (acotado a lo que quedaba).
            DealtBy[src] += (amount < e.hp ? amount : e.hp).ToDouble();
            e.hp -= amount;
            // The label skips its final write on a kill, and all writes while hidden.
            if (labelsOn && e.hp > BigNumber.Zero) ShowHp(e);

            if (e.hp <= BigNumber.Zero)
            {
                GameState.Instance.KillsThisWave++;
                // Bosses skip the wave income boost. Every other factor applies to all kills.
                BigNumber killCoin = e.reward * (loot * GameState.Instance.Mods.KillCoins * WaveSpawner.CoinMult *
                                      (e.boss ? 1d : Economy.IncomeBoost(GameState.Instance.Wave)));
                GameState.Instance.AddCoins(killCoin);
                Fx.Float(e.t.position, "+" + killCoin.ToWholeString(), Palette.Reward, e.boss);
                if (e.boss) { Perimetro.Audio.Sfx.PlayGame(Perimetro.Audio.SfxId.BossKill, 0.9f); Fx.Burst(e.t.position, 28, true, 5f); Fx.Shake(0.22f);
                    if (e.sides == Economy.CircleSides) TreeTutorial.UnlockAtWaveEnd = true; }   // el jefe de 48 lados desbloquea el tutorial del árbol
                else { Perimetro.Audio.Sfx.PlayGame(Perimetro.Audio.SfxId.Kill, 0.4f, repeatLimit: true); Fx.Burst(e.t.position, 4, false, 3.2f); }

                // Children are spawned before Release, so the pool cannot hand this same enemy
                // back as one of its pieces, and its position and sides are still its own.
                if (e.elite == 1)
                    SplitElite(e);
                else if (e.trait == 1)           // segunda vida: dos naves con un lado menos
                    SplitShip(e, 2, 1);

                Release(e);
            }
        }

        // El jefe vivo.
        public Enemy FindBoss()
        {
            for (int i = 0; i < Active.Count; i++) if (Active[i].boss) return Active[i];
            return null;
        }

        // ¿Hay algún élite vivo (que no sea esbirro)?
        public bool HasElite()
        {
            for (int i = 0; i < Active.Count; i++)
                if (Active[i].elite != 0 && !Active[i].minion) return true;
            return false;
        }

        public void ClearAll()
        {
            // Walking backwards makes each release swap the tail with itself.
            for (int i = Active.Count - 1; i >= 0; i--) Release(Active[i]);
            if (OrbManager.Instance != null) OrbManager.Instance.ClearAll();
        }

        // --- Consultas espaciales (comparando cuadrados, sin sqrt) ----------------------
        public Enemy Nearest(Vector2 from, float range)
        {
            Enemy best = null;
            // r2 shrinks to the best distance found, so later candidates must beat it. An enemy
            // exactly at range is excluded.
            float r2 = range * range;
            for (int i = 0; i < Active.Count; i++)
            {
                Enemy e = Active[i];
                float d2 = ((Vector2)e.t.position - from).sqrMagnitude;
                if (d2 < r2) { r2 = d2; best = e; }
            }
            return best;
        }

        // El más cercano DENTRO de una zona (distancia medida desde el origen del cañón).
        public Enemy NearestInArea(Vector2 from, Vector2 center, float range)
        {
            Enemy best = null;
            float bestD = float.MaxValue;
            float r2 = range * range;
            for (int i = 0; i < Active.Count; i++)
            {
                Enemy e = Active[i];
                Vector2 ep = e.t.position;
                // The zone edge is inclusive. Ranking uses the distance from from, not from
                // center.
                if ((ep - center).sqrMagnitude > r2) continue;   // fuera de la zona
                float d2 = (ep - from).sqrMagnitude;
                if (d2 < bestD) { bestD = d2; best = e; }
            }
            return best;
        }

        // El más lejano DENTRO de una zona (distancia medida desde el origen del cañón).
        public Enemy FarthestInArea(Vector2 from, Vector2 center, float range)
        {
            Enemy best = null;
            float bestD = -1f;
            float r2 = range * range;
            for (int i = 0; i < Active.Count; i++)
            {
                Enemy e = Active[i];
                Vector2 ep = e.t.position;
                if ((ep - center).sqrMagnitude > r2) continue;   // fuera de la zona
                float d2 = (ep - from).sqrMagnitude;
                if (d2 > bestD) { bestD = d2; best = e; }
            }
            return best;
        }

        public Enemy Farthest(Vector2 from, float range)
        {
            // bestD starts at -1, so an enemy exactly at from still qualifies.
            Enemy best = null; float bestD = -1f;
            float r2 = range * range;
            for (int i = 0; i < Active.Count; i++)
            {
                Enemy e = Active[i];
                float d2 = ((Vector2)e.t.position - from).sqrMagnitude;
                if (d2 < r2 && d2 > bestD) { bestD = d2; best = e; }
            }
            return best;
        }

        // --- Update de todos (una pasada, iterando al revés por si se mueren) ------------
        // Tiempo del tick en ms (se acumula entre pasos hasta el primero del frame).
        public double UpdateMs { get; private set; }

        void OnEnable()  => SimClock.Step += Tick;
        void OnDisable() => SimClock.Step -= Tick;

        void Tick(float dt)
        {
            BaseController bc = BaseController.Instance;
            if (bc == null) return;

            long t0 = Stopwatch.GetTimestamp();

            // Con más de MaxLabeled enemigos se ocultan los números; al volver a bajar se
            // reescriben, porque Damage no los actualiza mientras están ocultos.
            bool wantLabels = Active.Count <= MaxLabeled;
            if (wantLabels != labelsOn)
            {
                labelsOn = wantLabels;
                for (int i = 0; i < Active.Count; i++)
                {
                    Enemy e = Active[i];
                    if (labelsOn) ShowHp(e);                       // estaban ocultos: poner su cifra
                    e.labelT.gameObject.SetActive(labelsOn);
                }
            }

            // Escudero (trait 2): a 3,5 de él, los demás reciben la mitad de daño.
            bool anyShield = false;
            for (int i = 0; i < Active.Count; i++) if (Active[i].trait == 2) { anyShield = true; break; }
            if (anyShield || auraWasOn)
            {
                // Every aura from the previous tick is cleared and rebuilt from scratch. auraWasOn
                // forces one more clearing pass after the last shielder is gone, so no enemy keeps
                // armor 0.5.
                for (int i = 0; i < Active.Count; i++) { Enemy q = Active[i]; if (q.auraOn) { q.auraOn = false; q.armor = 1f; } }
                auraWasOn = false;
                if (anyShield)
                {
                    for (int i = 0; i < Active.Count; i++)
                    {
                        Enemy s = Active[i];
                        if (s.trait != 2) continue;
                        for (int j = 0; j < Active.Count; j++)
                        {
                            Enemy q = Active[j];
                            if (ReferenceEquals(q, s) || q.boss || q.shield || q.eternal || q.trait == 2 || q.elite != 0) continue;
                            // An enemy within reach of two shielders is halved once, not
                            // quartered.
                            if (q.auraOn) continue;
                            if (((Vector2)(q.t.position - s.t.position)).sqrMagnitude > ShielderRadius * ShielderRadius) continue;   // a 3,5 del escudero
                            q.armor = 0.5f; q.auraOn = true; auraWasOn = true;
                        }
                    }
                }
            }

            // Curandero (trait 3): sin recibir daño ~1,5 s, regenera 8% vida/s.
            for (int i = 0; i < Active.Count; i++)
            {
                Enemy h = Active[i];
                if (h.trait != 3) continue;
                h.noHitT += dt;
                // Damage zeroes noHitT. After 1.5 s without hits the healer regains 8% of max hp
                // per second. Example: dt 0.02 adds 0.16% per tick, capped at maxHp.
                if (h.noHitT < 1.5f || h.hp >= h.maxHp) continue;
                h.hp += h.maxHp * (0.08 * dt);
                if (h.hp > h.maxHp) h.hp = h.maxHp;
                if (labelsOn) ShowHp(h);
            }

            // Élite 2:
            //  · al bajar al 30 % se cura al 70 % (la segunda vez, al 40 %); dos veces como mucho.
            //  · cada segundo cura un 8 % de su vida máxima a los cercanos (HealRadius) y a sus hijas.
            for (int i = 0; i < Active.Count; i++)
            {
                Enemy s = Active[i];
                if (s.elite != 2) continue;
                // At or below 30%, the first heal sets hp to 70% and the second to 40%. selfHeals
                // blocks any further heals.
                if (s.selfHeals < 2 && s.hp <= s.maxHp * 0.3)
                {
                    s.hp = (s.selfHeals == 0 ? s.maxHp * 0.7 : s.maxHp * 0.4);
                    s.selfHeals++;
                    if (labelsOn) ShowHp(s);
                    Fx.Burst(s.t.position, 16, true, 3.5f);
                    Fx.Float((Vector2)s.t.position + Vector2.up * 1.2f, Loc.T("elite.selfheal"), Palette.Heal, true);
                }
                s.healT += dt;
                if (s.healT < 1f) continue;
                // The timer is set to zero rather than reduced by 1, so there is at most one pulse
                // per tick and the overshoot is dropped.
                s.healT = 0f;
                bool any = false;
                for (int j = 0; j < Active.Count; j++)
                {
                    Enemy o = Active[j];
                    if (ReferenceEquals(o, s) || o.boss || o.shield || o.elite != 0) continue;
                    // Sus hijas se curan estén donde estén.
                    if (!ReferenceEquals(o.mother, s) && ((Vector2)(o.t.position - s.t.position)).sqrMagnitude > HealRadius * HealRadius) continue;
                    if (o.hp >= o.maxHp) continue;
                    o.hp += o.maxHp * 0.08;              // 8 % de la vida máxima
                    if (o.hp > o.maxHp) o.hp = o.maxHp;
                    if (labelsOn) ShowHp(o);
                    any = true;
                }
                if (any) Fx.Burst(s.t.position, 8, true, 2.5f);
            }

            // This is the base's contact radius, not a damage amount. An enemy touches the base
            // when its edge reaches it.
            float contactRadius = bc.ContactRadius;

            for (int i = Active.Count - 1; i >= 0; i--)   // hacia atrás: Damage puede desplazar
            {
                // Removals during this pass can shrink the list by more than one, so an index past
                // the end is skipped rather than read.
                if (i >= Active.Count) continue;
                Enemy e = Active[i];

                Vector3 p = e.t.position;
                float   d = p.magnitude;

                // Contacto con la base: hace su daño y desaparece (los escudos no).
                if (!e.shield && d - e.radius <= contactRadius) {
                    int keep = e.version;
                    bc.TakeDamage(e.contactDamage, e.t.position);
                    // TakeDamage may release this enemy, or release it and reuse it through the
                    // pool. The version check keeps it from being released twice and from removing
                    // a fresh spawn.
                    if (e.alive && e.version == keep) Release(e);
                    continue;
                }

                // Mina: junto a la puerta gira, consume la mecha y explota.
                if (e.mine)
                {
                    // The stopping band reaches 0.70 past the contact reach. The mine halts there,
                    // outside contact, and burns its fuse. The contact check above runs first.
                    float touch = contactRadius + e.radius + 0.70f;
                    if (d <= touch)
                    {
                        e.fuse -= dt;
                        e.t.Rotate(0, 0, 180f * dt);             // la mina gira
                        if (labelsOn) e.labelT.position = e.t.position;
                        // parpadea en rojo en los últimos 1,2 s
                        e.rend.sharedMaterial = (e.fuse < 1.2f && (int)(e.fuse * 6f) % 2 == 0)
                            ? Shapes.AreaMaterial(new Color(1f, 0.20f, 0.15f, 1f))
                            : Shapes.AreaMaterial(MineColor);
                        // The mine stays put while the fuse is positive. It detonates on the first
                        // tick the fuse reaches zero or below.
                        if (e.fuse > 0f) continue;

                        int keep = e.version;                   // la pool puede reciclarla dentro
                        Fx.Burst(p, 14, false, 4f);
                        Perimetro.Audio.Sfx.PlayGame(Perimetro.Audio.SfxId.MortarBlast, 0.7f, repeatLimit: true);
                        bc.TakeDamage(Economy.BaseHp * MineDamagePct, p);   // 5 % de la vida base
                        // The blast may recycle the mine through the pool. A changed version means
                        // another spawn now owns this object.
                        if (!e.alive || e.version != keep) continue;
                        Release(e);   // la mina no es una baja: sin loot
                        continue;
                    }
                }

                // Élites 1 y 2: se plantan al entrar en el alcance del cañón.
                if (e.elite == 1 || e.elite == 2)
                {
                    if (!e.hold)
                    {
                        // Elites plant once inside the cannon range minus 0.3, never farther in
                        // than 4. Only Spawn clears hold.
                        float inner = Mathf.Max(4f, Cannon.RangeFor(bc.BestLevel(ModuleType.Cannon), GameState.Instance.Mods.CannonRange) - 0.3f);
                        if (d <= inner) e.hold = true;
                    }
                }

                // Pesado (ranged 3) sin madre: tras 8 s parado a tiro, carga contra la puerta.
                if (e.ranged == 3 && e.mother == null && d <= e.stopDist)
                {
                    e.siegeT += dt;
                    // siegeT only grows while within stopDist and is never lowered. After 8 s,
                    // ranged becomes 0, so from the next tick the enemy walks in with double
                    // contact damage and 1.3× speed.
                    if (e.siegeT >= WaveSpawner.HeavyChargeAfter)
                    {
                        e.ranged = 0; e.siegeT = 0f; e.pauseT = 0f;   // deja de disparar y carga con el doble de daño
                        e.contactDamage = e.contactDamage * WaveSpawner.HeavyChargeDamage; e.speed *= WaveSpawner.HeavyChargeSpeed;
                        e.rend.sharedMaterial = Shapes.AreaMaterial(WaveSpawner.HeavyChargeColor);
                        Fx.Float((Vector2)p + Vector2.up * 1.1f, Loc.T("heavy.charge"), Palette.Danger, true);
                    }
                }

                // Ataque a distancia: a su distancia de parada no avanza; dispara, lanza o pone minas.
                if (e.ranged != 0 && d <= e.stopDist)
                {
                    // The orbit keeps a fixed radius. The angle step is OrbitalSpeed / d rad/s, so
                    // the path speed stays near 1.6, with d floored at 1. Example: d 8 gives 0.2
                    // rad/s.
                    if (e.ranged == 4) { float a = Mathf.Atan2(p.y, p.x) + e.orbitDir * (OrbitalSpeed / Mathf.Max(d, 1f)) * dt; e.t.position = new Vector3(Mathf.Cos(a)*d, Mathf.Sin(a)*d, p.z); p = e.t.position; }
                    e.t.Rotate(0, 0, e.spin * dt);
                    if (labelsOn) e.labelT.position = e.t.position;
                    e.fireT -= dt;
                    // Línea de mira antes del disparo.
                    if (e.fireT <= 0.7f && !e.aimShown && e.ranged != 3 && e.ranged != 5)
                    {
                        // The aim line appears once per reload, 0.7 s before the shot. Firing
                        // clears aimShown.
                        e.aimShown = true;
                        BossBrain.SpawnLine(p, Vector2.zero, 0.05f, 0.7f,
                            e.ranged == 1 ? new Color(1f, 0.35f, 0.2f, 0.55f)
                          : e.ranged == 4 ? new Color(1f, 0.45f, 0.8f, 0.55f)
                          : new Color(0.75f, 0.40f, 1f, 0.55f));
                    }
                    if (e.fireT <= 0f)
                    {
                        // Reload per kind: ranged 1 waits 1.8 s (4.5 s on elite 3), 3 and 4 wait 5
                        // s, 5 waits 6 s, and any other kind 2.6 s.
                        e.fireT = e.ranged == 1 ? (e.elite == 3 ? 4.5f : 1.8f) : e.ranged == 3 ? 5f : e.ranged == 4 ? OrbitalFireEvery : e.ranged == 5 ? MinelayerEvery : 2.6f;
                        e.aimShown = false;
                        if (e.ranged == 3) LaunchSmall(e);
                        else if (e.ranged == 5) LayMine(e);
                        else if (e.ranged == 4) OrbManager.Launch(p);
                        else if (e.ranged == 1)
                        {
                            // Disparo directo a la base: 45 % del daño de contacto; sin élite, como
                            // mucho el 10 % de la vida máxima de la base.
                            BigNumber hitDmg = e.contactDamage * 0.45;
                            // Example: contact damage 200 gives 90. With a base max hp of 500 the
                            // cap is 50, so a non-elite deals 50.
                            if (e.elite == 0)
                            {
                                BigNumber cap = bc.MaxHp * 0.10;
                                if (hitDmg > cap) hitDmg = cap;
                            }
                            BossBrain.SpawnLine(p, Vector2.zero, 0.12f, 0.12f, new Color(1f, 0.90f, 0.85f, 0.9f));
                            bc.TakeDamage(hitDmg, p);
                        }
                        else if (WaveSpawner.Instance != null) WaveSpawner.Instance.JamRandom(3f);   // el resto atasca el generador
                    }
                    // Enemies at their stop distance never reach the hold or movement code below.
                    continue;
                }

                // Plantado: el élite 1 lanza triángulos y el élite 2 genera hijas cada 3 s.
                if (e.hold)
                {
                    if (e.elite == 1)
                    {
                        e.fireT -= dt;
                        if (e.fireT <= 0f)
                        {
                            e.fireT = 3f;
                            LaunchSmall(e);
                        }
                    }
                    else if (e.elite == 2)
                    {
                        e.fireT -= dt;
                        if (e.fireT <= 0f)
                        {
                            e.fireT = DaughterEvery;
                            SpawnDaughter(e);
                        }
                    }
                    e.t.Rotate(0, 0, e.spin * dt);
                    if (labelsOn) e.labelT.position = e.t.position;
                    continue;
                }

                // Movimiento
                bool tinted = Time.time < e.slowUntil && e.slowFactor < 0.999f;   // ralentizado: tinte azul
                // Armored enemies keep their own material. The slow tint is neither applied to
                // them nor removed from them.
                if (tinted != e.slowTint && !e.armored)
                {
                    e.slowTint = tinted;
                    e.rend.sharedMaterial = tinted ? Shapes.SlowedMaterial : Shapes.Material(Tint.Danger);
                }
                // The pause and runner boost below apply after slowing, so a paused runner stays
                // at 0 and a slowed runner gets 2.4× its slowed speed.
                float sp = tinted ? e.speed * e.slowFactor : e.speed;

                // Pausa: se detiene pero NO ataca
                if (e.pauseT > 0f && d <= e.pauseAt) { e.pauseT -= dt; sp = 0f; }
                // Corredor (trait 4): 2,4× DENTRO del alcance del cañón, después de ralentización y pausa.
                if (e.trait == 4 && d <= Cannon.SharedRange) sp *= WaveSpawner.RammerRush;

                // Avanza hacia (0,0)
                e.t.position = p - (p / d) * (sp * dt);
                e.t.Rotate(0, 0, e.spin * dt);
                if (labelsOn) e.labelT.position = e.t.position;
            }

            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // UpdateMs restarts on the frame's first step and adds later steps, so it reports the
            // whole frame's enemy cost.
            UpdateMs = SimClock.FirstStep ? ms : UpdateMs + ms;
        }
    }
}

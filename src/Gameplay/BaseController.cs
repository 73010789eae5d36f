using System.Collections.Generic;
using Perimetro.Audio;
using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// The polygonal base: 3–6 module slots. A hit reduces HP (the contact point
    /// decides which slot was hit); 0 HP triggers the result.
    /// </summary>
    public class BaseController : MonoBehaviour
    {
        public static BaseController Instance { get; private set; }

        public const int MinSides = 3;
        public const int MaxSides = 6;

        public int Sides { get; private set; } = 3;
        public float Radius = 2.0f;
        public BigNumber Hp { get; private set; }
        public BigNumber MaxHp { get; private set; }
        /// <summary>Distance from the center to the edge where enemies are detoured —
        /// the "hole" in the polygon.</summary>
        public float ContactRadius => Radius;
        /// <summary>
        /// Starts far in the past so no hit counts as recent at startup.
        /// </summary>
        public float LastHitTime = -100f;
        public event System.Action Defeated;
        public int SelectedSlot { get; private set; }
        // The last hit's absorption (0..1) and damage — shown in the Run panel (debug).
        public bool Invulnerable;           // tests: the base doesn't take damage
        public float LastAbsorbed;
        // Final damage of the last hit, after all reductions.
        public BigNumber LastHitDamage;

        private readonly SlotModule[] slots = new SlotModule[MaxSides];
        private Transform body;
        private Transform modulesRoot;
        private Transform selector;
        private float pulse;
        /// <summary>
        /// Starts above any delay so repair is active from the first frame.
        /// </summary>
        private float sinceHit = 100f;
        private const float RotateAnimSeconds = 0.4f;
        /// <summary>
        /// 1 means no turn animation is running.
        /// </summary>
        private float rotT = 1f;
        private float rotOffset;
        private float rotFrac = 1f;          // fraction of the pie revealed at the last redraw (1→0)
        private bool rotReady = true;        // at the last redraw: roulette available or cooldown
        private Mesh rotPie;
        private MeshRenderer selectorRend;   // the free-slot top marker (blinking)
        private MeshRenderer hpCore;         // HP-color circle in the middle of the turret/pie
        private MeshFilter selectorFilter;
        private MeshRenderer[] sectorFills;
        // Each sector's level counter, placed along its bisector toward the center.
        private TextMesh[] sectorLevels;
        private readonly List<SlotModule> tmpNeighbors = new List<SlotModule>(2);

        // Per-frame refreshes only when the value changes.
        private int selBlinkStep = -1;   // 13 blink levels
        private int hpStep = -1;         // 25 levels pie red→green

        private static readonly Color SelDim = new Color(0.85f, 0.62f, 0.02f, 0.75f);
        private static readonly Color SelBright = new Color(1f, 0.96f, 0.45f, 1f);

        /// <summary>Cached selector mesh per (sides, slot).</summary>
        private static readonly Dictionary<int, Mesh> selectorMeshes = new Dictionary<int, Mesh>();

        /// <summary>Cached sector mesh per (sides, index).</summary>
        private static readonly Dictionary<int, Mesh> sectorMeshes = new Dictionary<int, Mesh>();

        public SlotModule ModuleAt(int slot)
        {
            if (slot < 0 || slot >= Sides) return null;
            return slots[slot];
        }

        public int Count(ModuleType type)
        {
            int count = 0;
            for (int i = 0; i < Sides; i++)
                if (slots[i] != null && slots[i].Type == type) count++;
            return count;
        }

        public int BestLevel(ModuleType type)
        {
            int best = 0;
            for (int i = 0; i < Sides; i++)
                if (slots[i] != null && slots[i].Type == type && slots[i].Lvl > best) best = slots[i].Lvl;
            return best;
        }

        public bool HasFreeSlot
        {
            get
            {
                for (int i = 0; i < Sides; i++)
                    if (slots[i] == null) return true;
                return false;
            }
        }

        /// <summary>
        /// The most recently awakened base becomes the shared instance.
        /// </summary>
        private void Awake() => Instance = this;

        private void Start()
        {
            // GameState.Instance must already exist when Start runs.
            MaxHp = Economy.BaseHp * GameState.Instance.Mods.BaseHpMult;
            Hp = MaxHp;
            modulesRoot = new GameObject("Modules").transform;
            modulesRoot.SetParent(transform, false);
            Build(MinSides);
            // Slot 0 gets the Cannon, so SelectNextFreeSlot then moves the selection to slot 1.
            Place(ModuleType.Cannon, 0, BigNumber.Zero);   // starting module — doesn't cost coins
            SelectNextFreeSlot();
        }

        /// <summary>Recalculates max HP with the multiplier — the missing HP stays
        /// the same (for bonus changes mid-run).</summary>
        public void RefreshMaxHp()
        {
            BigNumber oldMax = MaxHp;
            MaxHp = Economy.BaseHp * GameState.Instance.Mods.BaseHpMult;
            // Keeps the missing amount fixed. With old max 100, HP 70 and new max 150, HP becomes
            // 120 and 30 is still missing.
            Hp += MaxHp - oldMax;     // the missing damage stays apart
        }

        public void SelectNextFreeSlot()
        {
            for (int step = 1; step <= Sides; step++)
            {
                // The search starts after the current slot and wraps, so the current slot is
                // checked last. If every slot is taken, the selection stays unchanged.
                int i = (SelectedSlot + step) % Sides;
                if (slots[i] == null) { SelectedSlot = i; MoveSelector(); return; }
            }
        }

        /// <summary>True once enough time has passed since the last hit for repair to start.</summary>
        public bool Repairing => sinceHit >= Economy.RepairDelay;

        public float RotateCooldownLeft { get; private set; }

        public bool TryRotate(int dir)     // dir: +1 = clockwise, -1 = counterclockwise
        {
            if (Sides < 2 || RotateCooldownLeft > 0f) return false;
            // A scratch array is needed because shifting in place would overwrite a module before
            // it is moved. It is sized MaxSides, but only the first Sides entries are used.
            SlotModule[] moved = new SlotModule[slots.Length];
            for (int i = 0; i < Sides; i++)
                moved[((i + dir) % Sides + Sides) % Sides] = slots[i];
            for (int i = 0; i < Sides; i++) slots[i] = moved[i];
            for (int i = 0; i < Sides; i++)
                if (slots[i] != null) slots[i].Reposition(i, SlotPosition(i), SlotAngleDegrees(i));
            SelectedSlot = ((SelectedSlot + dir) % Sides + Sides) % Sides;
            MoveSelector();
            RecomputeSynergies();
            RefreshSectors();
            RotateCooldownLeft = Economy.TowerRotateCooldown;
            // The slots have already moved logically, so the visual turn starts one face back and
            // eases to zero. With 4 sides and dir +1, it starts at -90°.
            rotOffset = -dir * 360f / Sides;   // blends from the old position to the current one
            rotT = 0f;
            SetTurnAngle(rotOffset);
            Sfx.PlayGame(SfxId.Place, 0.5f);
            return true;
        }

        /// <summary>Turns the body and the modules to the given angle.</summary>
        private void SetTurnAngle(float degrees)
        {
            Quaternion turn = Quaternion.Euler(0f, 0f, degrees);
            if (body != null) body.localRotation = turn;
            if (modulesRoot != null) modulesRoot.localRotation = turn;
        }

        private void Update()
        {
            if (rotT < 1f && modulesRoot != null)   // roulette turn ease-out: slow-fast-slow in place
            {
                // Uses unscaled time so the turn animation completes even while game time is
                // slowed or paused. The cooldown below uses scaled time instead.
                rotT = Mathf.Min(1f, rotT + Time.unscaledDeltaTime / RotateAnimSeconds);
                // Smoothstep 3t² - 2t³: e is 0 at t = 0, 0.5 at t = 0.5 and 1 at t = 1.
                float e = rotT * rotT * (3f - 2f * rotT);
                SetTurnAngle(rotOffset * (1f - e));
            }
            UpdateHpCore();
            UpdateRotateRing();
            UpdateSelectorBlink();

            // Scaled time, so the cooldown freezes while the game is paused.
            if (RotateCooldownLeft > 0f) RotateCooldownLeft = Mathf.Max(0f, RotateCooldownLeft - Time.deltaTime);
            if (pulse > 0f)
            {
                pulse = Mathf.Max(0f, pulse - Time.unscaledDeltaTime * 6f);
                float s = 1f + 0.11f * pulse;
                Vector3 scale = new Vector3(s, s, 1f);
                if (body != null) body.localScale = scale;
                if (modulesRoot != null) modulesRoot.localScale = scale;
            }

            if (GameState.Instance == null) return;
            sinceHit += Time.deltaTime;
            PostFx.TickDamage(Mathf.Clamp01((float)(Hp / MaxHp).ToDouble()));   // post-fx: damage tint while HP is low
            // Regeneration starts only after RepairDelay seconds without a hit. Regen is a
            // fraction of MaxHp per second.
            float regen = sinceHit >= Economy.RepairDelay ? GameState.Instance.Mods.BaseRegen + ShieldRepairNow() : 0f;
            // A base already at 0 HP never regenerates back.
            if (regen > 0f && Hp < MaxHp && Hp > BigNumber.Zero)
            {
                // With regen 0.02, MaxHp 1000 and a 0.5 s frame, this adds 10 HP. The next line
                // clamps the overshoot.
                Hp += MaxHp * (regen * Time.deltaTime);
                if (Hp > MaxHp) Hp = MaxHp;
            }
        }

        public float ShieldRepairNow()
        {
            float rep = 0f;
            for (int i = 0; i < Sides; i++)
                if (slots[i] is Shield sh) rep += sh.RepairPerSecond;
            // The combined shield repair is capped at 1% of max HP per second, however many
            // shields are placed.
            return Mathf.Min(Economy.ShieldRepairCap, rep);
        }

        // --- Shape ---

        private void Build(int sides)
        {
            Sides = Mathf.Clamp(sides, MinSides, MaxSides);
            // Modules live under modulesRoot, not body, so they survive a rebuild. Unity's Destroy
            // is deferred, so the old body lingers until the end of the frame.
            if (body != null) Destroy(body.gameObject);
            body = new GameObject("Body").transform;
            body.SetParent(transform, false);

            MeshRenderer outer = Shapes.CreateObject("Outer", Shapes.Polygon(Sides), Tint.Shape, -1, body);
            outer.transform.localScale = new Vector3(Radius, Radius, 1f);

            MeshRenderer inner = Shapes.CreateObject("Inner", Shapes.Polygon(Sides), Tint.Back, 0, body);
            inner.transform.localScale = new Vector3(Radius * 0.86f, Radius * 0.86f, 1f);

            // Each sector's fill: a triangle from the center between two separators,
            // drawn above Inner and below the separators, turning with the body.
            sectorFills = new MeshRenderer[Sides];
            for (int i = 0; i < Sides; i++)
            {
                MeshRenderer fill = Shapes.CreateObject("SectorFill" + i, SectorMesh(Sides, i), Tint.Shape, 1, body);
                fill.transform.localScale = new Vector3(Radius * 0.86f, Radius * 0.86f, 1f);
                sectorFills[i] = fill;
            }
            // Counters: a TextMesh in each block, placed along its bisector toward the
            // center — shown/hidden in RefreshSectors.
            sectorLevels = new TextMesh[Sides];
            for (int i = 0; i < Sides; i++)
            {
                GameObject labelGo = new GameObject("SectorLevel" + i, typeof(TextMesh));
                labelGo.transform.SetParent(body, false);
                // At 62% of the apothem, on the face bisector.
                labelGo.transform.localPosition = (Vector3)(SlotPosition(i) * 0.62f);
                TextMesh lt = labelGo.GetComponent<TextMesh>();
                lt.font = UI.UiKit.Font;
                lt.fontSize = 64;
                lt.characterSize = 0.068f;
                lt.anchor = TextAnchor.MiddleCenter;
                lt.alignment = TextAlignment.Center;
                lt.color = Palette.Shape;
                MeshRenderer lr = labelGo.GetComponent<MeshRenderer>();
                lr.sharedMaterial = lt.font.material;
                lr.sortingOrder = 4;
                // Outline: 16 black copies behind the label, 8 directions at two distances.
                for (int o = 0; o < 16; o++)
                {
                    // Copies 0–7 and 8–15 reuse the same 8 directions. The first ring sits at
                    // 0.026 and the second at 0.013.
                    float a = o % 8 * Mathf.PI / 4f;        // 8 directions, 45° apart
                    GameObject outlineGo = new GameObject("Outline" + o, typeof(TextMesh));
                    outlineGo.transform.SetParent(labelGo.transform, false);
                    outlineGo.transform.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * (o < 8 ? 0.026f : 0.013f);
                    TextMesh ot = outlineGo.GetComponent<TextMesh>();
                    ot.font = lt.font;
                    ot.fontSize = lt.fontSize;
                    ot.characterSize = lt.characterSize;
                    ot.anchor = lt.anchor;
                    ot.alignment = lt.alignment;
                    ot.color = new Color(0f, 0f, 0f, 1f);
                    MeshRenderer or = outlineGo.GetComponent<MeshRenderer>();
                    or.sharedMaterial = lt.font.material;
                    or.sortingOrder = 3;
                }
                // Hidden until RefreshSectors finds a module in the slot.
                labelGo.SetActive(false);
                sectorLevels[i] = lt;
            }

            for (int i = 0; i < Sides; i++)
            {
                float angle = 90f + 360f * i / Sides;                 // first separator on the top face
                MeshRenderer d = Shapes.CreateObject("Sector" + i, Shapes.Barrel(), Tint.Shape, 2, body);
                // The barrel points along its local Y axis, so subtract 90° to aim it at the
                // corner angle.
                d.transform.localRotation = Quaternion.Euler(0f, 0f, angle - 90f);                 // barrel's Y axis → angle
                d.transform.localScale = new Vector3(0.05f, Radius * 0.9f, 1f);
            }

            ModuleArt.Socket(body, 48, Radius * 0.22f, 21);            // center socket, under the HP circle

            // Center pie: its shape shows the rotate cooldown (UpdateRotateRing), its color
            // the HP (UpdateHpCore).
            if (rotPie != null) Destroy(rotPie);
            rotPie = new Mesh { name = "HpPie" };
            PieMesh(rotPie, 1f, RotPieRadius);
            hpCore = Shapes.CreateObject("HpCore", rotPie, Tint.Dim, 25, body);
            hpCore.sharedMaterial = Shapes.AreaMaterial(HpColor(1f));
            rotFrac = 1f;
            rotReady = true;
            hpStep = -1;

            // Keeps the selection inside the new slot range before the selector mesh is built.
            SelectedSlot = Mathf.Clamp(SelectedSlot, 0, Sides - 1);
            MeshRenderer selectorObj = Shapes.CreateObject("Selector", SelectorMesh(Sides, SelectedSlot), Tint.Reward, 20, body);
            selectorRend = selectorObj;
            selBlinkStep = -1;
            selectorRend.sharedMaterial = Shapes.AreaMaterial(new Color(1f, 0.85f, 0.05f, 1f));  // free-slot facing marker
            selector = selectorObj.transform;
            selector.localScale = new Vector3(Radius * 0.86f, Radius * 0.86f, 1f);
            selectorFilter = selectorObj.GetComponent<MeshFilter>();
            MoveSelector();
        }

        // Roulette pie radius, relative to the base radius.
        private float RotPieRadius => Radius * 0.14f;

        /// <summary>Circular section from the top (angle 90°) turning clockwise —
        /// the portion of the cooldown ring that remains.</summary>
        private static Mesh PieMesh(Mesh mesh, float frac, float r)
        {
            frac = Mathf.Clamp01(frac);
            mesh.Clear();
            // Below 0.1% the mesh stays empty, which hides the pie entirely.
            if (frac <= 0.001f) return mesh;
            // Detail scales with the revealed fraction: frac 0.5 gives 48 segments, and at least
            // one is always drawn.
            int steps = Mathf.Max(1, Mathf.CeilToInt(96f * frac));
            Vector3[] verts = new Vector3[steps + 2];
            // Each segment is emitted with both windings so it shows from either side.
            int[] tris = new int[steps * 6];   // both sides
            verts[0] = Vector3.zero;
            for (int i = 0; i <= steps; i++)
            {
                float ang = (90f - 360f * frac * i / steps) * Mathf.Deg2Rad;
                verts[i + 1] = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * r;
            }
            for (int i = 0; i < steps; i++)
            {
                int t = i * 6;
                tris[t] = 0; tris[t + 1] = i + 1; tris[t + 2] = i + 2;
                tris[t + 3] = 0; tris[t + 4] = i + 2; tris[t + 5] = i + 1;
            }
            mesh.vertices = verts;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        private void UpdateRotateRing()
        {
            // The pie redraws only when it changes by at least 1/100, or when the
            // roulette leaves/enters cooldown. Inverted: full when the roulette is available.
            if (rotPie == null) return;
            bool ready = RotateCooldownLeft <= 0f;
            // The divisor is the 3 s cooldown that TryRotate sets. With 0.75 s left, frac = 1 -
            // 0.25 = 0.75 of the pie is drawn.
            float frac = ready ? 1f : 1f - Mathf.Clamp01(RotateCooldownLeft / Economy.TowerRotateCooldown);
            // Skips the redraw unless readiness flipped or the fraction moved by at least 0.01.
            if (ready == rotReady && Mathf.Abs(frac - rotFrac) < 0.01f) return;
            rotReady = ready;
            rotFrac = frac;
            PieMesh(rotPie, frac, RotPieRadius);
        }

        /// <summary>Blinking free-slot marker: pulses between two golds, updated only on 13 discrete levels.</summary>
        private void UpdateSelectorBlink()
        {
            if (selectorRend == null) return;
            // Sine at 6 rad/s gives a blink period of about 1.05 s, quantized to 13 steps so the
            // material changes only when the step changes.
            int step = Mathf.RoundToInt((0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f)) * 12f);   // 0..12
            if (step == selBlinkStep) return;
            selBlinkStep = step;
            selectorRend.sharedMaterial = Shapes.AreaMaterial(Color.Lerp(SelDim, SelBright, step / 12f));
        }

        /// <summary>HP (damage) color of the circle in the middle of the turret/pie: linear
        /// scale from red (HP = 0) through yellow (half) to green (full HP).</summary>
        public static Color HpColor(float frac) => Color.HSVToRGB(0.33f * Mathf.Clamp01(frac), 0.78f, 0.95f);

        /// <summary>Vivid HP color in the central turret circle, updated only on 25 discrete
        /// HP levels.</summary>
        private void UpdateHpCore()
        {
            if (hpCore == null || MaxHp <= BigNumber.Zero) return;
            // 25 discrete colors. At half HP, step = round(0.5 × 24) = 12.
            int step = Mathf.RoundToInt(Mathf.Clamp01((float)(Hp / MaxHp).ToDouble()) * 24f); // 0..24 (red→green)
            if (step == hpStep) return;
            hpStep = step;
            hpCore.sharedMaterial = Shapes.AreaMaterial(HpColor(step / 24f));
        }

        /// <summary>Free-slot marker: the slot's triangle from the center to its two
        /// corners, drawn as a thick outline. Cached per (sides, slot).</summary>
        private static Mesh SelectorMesh(int sides, int i)
        {
            // Key sides·10 + i is unique because i < 6. Sides 4, slot 3 gives 43. The cache is
            // static, so every instance shares these meshes. The null check covers a Unity mesh
            // that has been destroyed.
            int key = sides * 10 + i;
            if (selectorMeshes.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            // The slot's corners, at 90° + 360°·i/sides and at the next one.
            float a1 = (90f + 360f * i / sides) * Mathf.Deg2Rad;
            float a2 = (90f + 360f * (i + 1) / sides) * Mathf.Deg2Rad;
            Vector3[] flat = { Vector3.zero, new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f), new Vector3(Mathf.Cos(a2), Mathf.Sin(a2), 0f) };

            // Inner triangle: each corner at 82% of its distance from the centroid.
            Vector3 cg = (flat[0] + flat[1] + flat[2]) / 3f;
            Vector3[] v = new Vector3[6];
            // Inner corners at 82% toward the centroid set the thickness of the outline band.
            for (int k = 0; k < 3; k++) { v[k] = flat[k]; v[3 + k] = cg + (flat[k] - cg) * 0.82f; }
            var tris = new List<int>();
            for (int k = 0; k < 3; k++)
            {
                int k2 = (k + 1) % 3;
                // Each edge band, front and back.
                tris.AddRange(new[] { k, k2, 3 + k2, k, 3 + k2, 3 + k, k, 3 + k2, k2, k, 3 + k, 3 + k2 });
            }
            Mesh mesh = new Mesh { name = "Selector" + sides + "_" + i };
            mesh.vertices = v;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            selectorMeshes[key] = mesh;
            return mesh;
        }

        private static Material JammedFill => Shapes.AreaMaterial(new Color(0.85f, 0.12f, 0.12f, 1f));  // sector hit by EMP

        /// <summary>Triangle mesh for sector i, between the corners at 90° + 360°·i/sides and
        /// the next one — the face's color fill between the two separators. Cached per (sides, i).</summary>
        public static Mesh SectorMesh(int sides, int i)
        {
            // Same key scheme and destroyed-mesh check as the selector cache.
            int key = sides * 10 + i;
            if (sectorMeshes.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            float a1 = (90f + 360f * i / sides) * Mathf.Deg2Rad;
            float a2 = (90f + 360f * (i + 1) / sides) * Mathf.Deg2Rad;
            Mesh mesh = new Mesh { name = "Sector" + sides + "_" + i };
            mesh.vertices = new[] { Vector3.zero, new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f), new Vector3(Mathf.Cos(a2), Mathf.Sin(a2), 0f) };
            mesh.triangles = new[] { 0, 2, 1 };   // front face toward the camera
            mesh.RecalculateBounds();
            sectorMeshes[key] = mesh;
            return mesh;
        }

        /// <summary>Shows each slot's fill and level counter by the slot's content; the fill
        /// takes the module's color (red while jammed).</summary>
        public void RefreshSectors()
        {
            if (sectorFills == null) return;
            for (int i = 0; i < sectorFills.Length && i < Sides; i++)
            {
                MeshRenderer fill = sectorFills[i];
                if (fill == null) continue;
                SlotModule m = slots[i];
                fill.gameObject.SetActive(m != null);
                if (m != null) fill.sharedMaterial = m.Jammed ? JammedFill : ModuleColors.Fill(m.Type);
                if (sectorLevels != null && i < sectorLevels.Length && sectorLevels[i] != null)
                {
                    sectorLevels[i].gameObject.SetActive(m != null);
                    if (m != null)
                    {
                        // the label and its 16 outline copies
                        string num = m.Lvl.ToString();
                        sectorLevels[i].text = num;
                        // Includes inactive children so all 16 outline copies get the same text as
                        // the label.
                        foreach (TextMesh t in sectorLevels[i].GetComponentsInChildren<TextMesh>(true)) t.text = num;
                    }
                }
            }
        }

        /// <summary>Position of slot i: the middle of face i, at the apothem.</summary>
        public Vector2 SlotPosition(int i)
        {
            // Distance from the center to the middle of a face. For a hexagon with radius 2, it is
            // 2·cos(30°) ≈ 1.732.
            float apothem = Radius * Mathf.Cos(Mathf.PI / Sides);
            // Adding π/sides moves from the corner to the middle of face i. This must stay equal
            // to SlotAngleDegrees, or modules and hit detection disagree. With 3 sides, slot 0
            // sits at 150°.
            float angle = Mathf.PI / 2f + Mathf.PI * 2f * i / Sides + Mathf.PI / Sides;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * apothem;
        }

        /// <summary>Local angle (degrees, CCW) of slot i's face bisector, before the body's
        /// rotation — between the corners at 90° + 360°·i/sides and the next one.</summary>
        public float SlotAngleDegrees(int i) => 90f + 360f * i / Sides + 180f / Sides;

        private void MoveSelector()
        {
            if (selector == null || selectorFilter == null) return;
            // The selected slot's marker mesh.
            selectorFilter.sharedMesh = SelectorMesh(Sides, SelectedSlot);
        }

        public void SelectSlot(int delta)
        {
            // Taking delta % Sides first keeps the sum non-negative for large negative deltas.
            // With 3 sides, slot 0 and delta -7 give (0 - 1 + 3) % 3 = 2.
            SelectedSlot = (SelectedSlot + delta % Sides + Sides) % Sides;
            MoveSelector();
        }

        /// <summary>Adds one side (up to the MaxSides hexagon). Returns false at the cap.</summary>
        public bool AddSide()
        {
            // Existing modules keep their indices. The new slot is the last one and starts empty.
            // Build recreates the fill and label arrays, so sectors must be refreshed afterward.
            if (Sides >= MaxSides) return false;
            Build(Sides + 1);
            for (int i = 0; i < Sides; i++)
                if (slots[i] != null)
                    slots[i].Reposition(i, SlotPosition(i), SlotAngleDegrees(i));
            RecomputeSynergies();
            RefreshSectors();
            return true;
        }

        // --- Modules ---

        /// <summary>Places a new module into a free slot; returns null if the slot is out
        /// of range or taken.</summary>
        public SlotModule Place(ModuleType type, int slot, BigNumber paid)
        {
            if (slot < 0 || slot >= Sides || slots[slot] != null) return null;

            GameObject go = new GameObject(type + "Module" + slot);
            go.transform.SetParent(modulesRoot, false);
            SlotModule m = type switch
            {
                ModuleType.Shield => go.AddComponent<Shield>(),
                ModuleType.Collector => go.AddComponent<Collector>(),
                ModuleType.Laser => go.AddComponent<Laser>(),
                ModuleType.Mortar => go.AddComponent<Mortar>(),
                ModuleType.Slower => go.AddComponent<Slower>(),
                _ => go.AddComponent<Cannon>()
            };
            m.Paid = paid;
            m.Place(slot, SlotPosition(slot), SlotAngleDegrees(slot));
            slots[slot] = m;
            // Placements in the first 1.5 s after the level loads, such as the starting Cannon,
            // are silent.
            if (Time.timeSinceLevelLoad > 1.5f) Sfx.PlayGame(SfxId.Place, 0.45f);
            RecomputeSynergies();
            RefreshSectors();
            return m;
        }

        public BigNumber Remove(int slot)
        {
            SlotModule m = ModuleAt(slot);
            if (m == null) return BigNumber.Zero;
            // The refund is what was paid at placement. The starting Cannon paid zero.
            BigNumber refund = m.Paid;
            // The slot is cleared at once even though Destroy only takes effect at the end of the
            // frame, so the synergy and sector passes below already ignore it.
            slots[slot] = null;
            Destroy(m.gameObject);
            RecomputeSynergies();
            RefreshSectors();
            return refund;
        }

        /// <summary>The slots adjacent to i (added once if both are the same).</summary>
        public void Neighbors(int i, List<SlotModule> into)
        {
            into.Clear();
            int left = (i - 1 + Sides) % Sides;
            int right = (i + 1) % Sides;
            into.Add(slots[left]);
            // Guards against a slot neighboring itself twice. With Sides ≥ 3, left and right
            // always differ.
            if (right != left) into.Add(slots[right]);
        }

        public void RecomputeSynergies()
        {
            var distinct = new HashSet<ModuleType>();
            for (int i = 0; i < Sides; i++)
                if (slots[i] != null) distinct.Add(slots[i].Type);

            for (int i = 0; i < Sides; i++)
            {
                if (slots[i] == null) continue;
                Neighbors(i, tmpNeighbors);
                slots[i].SetSynergy(SynergyRules.For(slots[i], tmpNeighbors, distinct.Count));
            }
        }

        private int NearestSlot(float angleDegrees)
        {
            int best = 0;
            float bestDist = 999f;
            for (int i = 0; i < Sides; i++)
            {
                // DeltaAngle handles wraparound: 350° and 10° are 20° apart, not 340°.
                float d = Mathf.Abs(Mathf.DeltaAngle(angleDegrees, SlotAngleDegrees(i)));
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        // --- Damage ---

        public void TakeDamage(BigNumber amount)
        {
            // Routes to a hit at the center, which skips shields and guard.
            TakeDamage(amount, transform.position);
        }

        public void TakeDamage(BigNumber amount, Vector2 hitPosition)
        {
            if (Invulnerable) return;
            if (WaveSpawner.DamageMult != 1f) amount *= WaveSpawner.DamageMult;   // debug
            LastAbsorbed = 0f;
            Vector2 offset = hitPosition - (Vector2)transform.position;
            // A hit at the exact center has no direction, so shields and guard are skipped and the
            // full amount goes on to the cap.
            if (offset.sqrMagnitude > 0.0001f)
            {
                int hitSlot = NearestSlot(Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg);

                float keep = 1f;
                for (int s = 0; s < Sides; s++)
                {
                    if (!(slots[s] is Shield sh) || sh.Jammed) continue;
                    // Ring distance between slots. With 6 sides, slot 0 and hit slot 5 give min(5,
                    // 1) = 1, so they count as neighbors.
                    int d = Mathf.Min(Mathf.Abs(s - hitSlot), Sides - Mathf.Abs(s - hitSlot));
                    float coverage = d == 0 ? 1f : (d == 1 ? GameState.Instance.Mods.ShieldNeighbor : 0f);
                    if (coverage <= 0f) continue;
                    // Reductions multiply rather than add. Shields of 0.4 and 0.5 on the hit face
                    // keep 0.6 × 0.5 = 0.3, i.e. 70% absorbed.
                    keep *= 1f - sh.Reduction * coverage;
                    sh.Flash();
                }

                // Defense-package guard on the hit module's own slot (if any).
                SlotModule hit = ModuleAt(hitSlot);
                if (hit != null)
                {
                    float guard = hit.Type == ModuleType.Cannon ? GameState.Instance.Mods.GuardCannon
                        : hit.Type == ModuleType.Laser ? GameState.Instance.Mods.GuardLaser
                        : hit.Type == ModuleType.Mortar ? GameState.Instance.Mods.GuardMortar
                        : hit.Type == ModuleType.Slower ? GameState.Instance.Mods.GuardSlower : 0f;
                    keep *= 1f - guard;
                }

                // Keep is floored at 0.1, so shields and guard together absorb at most 90% of a
                // hit.
                LastAbsorbed = 1f - Mathf.Max(0.1f, keep);
                amount *= Mathf.Max(0.1f, keep);
            }

            // Peak cap: a single hit takes at most half the max HP.
            BigNumber peakCap = MaxHp * 0.5;
            if (amount > peakCap) amount = peakCap;
            // Boss hits scale on a separate base than regular enemies.
            amount *= ((EnemyManager.Instance != null && EnemyManager.Instance.FindBoss() != null)
                ? Economy.BossDamageScaleFor(GameState.Instance != null ? GameState.Instance.Wave : 0)
                : Economy.BaseDamageScale);
            LastHitTime = Time.unscaledTime;
            LastHitDamage = amount;
            sinceHit = 0f;
            // A hit of one sixth of max HP or more gives the full vignette punch.
            PostFx.Hit(Mathf.Clamp01((float)(amount / MaxHp).ToDouble() * 6f));   // red vignette punch on a hit
            Hp -= amount;
            if (GameState.Instance != null) GameState.Instance.DamageTakenThisWave += amount;
            Sfx.PlayGame(SfxId.BaseHit, 0.75f, throttle: true);
            pulse = 1f;

            // A center hit has no direction, so effects are placed above the base.
            Vector2 dir = offset.sqrMagnitude > 0.0001f ? offset.normalized : Vector2.up;
            Fx.Float((Vector2)transform.position + dir * (Radius + 0.8f), "-" + amount.ToWholeString(), Palette.Danger, scaledDuration: true);
            Fx.Burst((Vector2)transform.position + dir * (Radius * 0.95f), 7, false, 3.4f);
            // Shake ranges from 0.05 to 0.30 and reaches the maximum at a hit of 25% of max HP.
            Fx.Shake(0.05f + 0.25f * Mathf.Clamp01((float)(amount / MaxHp).ToDouble() * 4f));

            if (Hp <= BigNumber.Zero)
            {
                Hp = BigNumber.Zero;
                Defeated?.Invoke();
            }
        }

        /// <summary>Restores full HP.</summary>
        public void ResetHp()
        {
            Hp = MaxHp;
        }

        /// <summary>Continue from a save: sides and modules (with their levels and paid
        /// amounts), HP (full if out of range) and the selected slot.</summary>
        public void RestoreRun(int newSides, IList<RunSave.SlotData> data, BigNumber hp, int selected)
        {
            // Loops over MaxSides rather than Sides so modules in every slot are destroyed.
            for (int i = 0; i < MaxSides; i++)
            {
                if (slots[i] != null)
                {
                    Destroy(slots[i].gameObject);
                    slots[i] = null;
                }
            }
            // Reset before Build so its clamp and the selector start from slot 0.
            SelectedSlot = 0;
            Build(Mathf.Clamp(newSides, MinSides, MaxSides));

            // Max HP must be recomputed before the saved HP is checked against it.
            MaxHp = Economy.BaseHp * GameState.Instance.Mods.BaseHpMult;
            foreach (RunSave.SlotData d in data)
            {
                // Place rejects out-of-range or already-filled slots, so such entries return null
                // and are skipped.
                SlotModule m = Place((ModuleType)d.type, d.slot, d.paid);
                if (m != null) m.RestoreLevel(d.lvl, d.paid);
            }

            // A saved HP of zero or less, or above the current max, restores full HP.
            Hp = hp > MaxHp || hp <= BigNumber.Zero ? MaxHp : hp;
            SelectedSlot = Mathf.Clamp(selected, 0, Sides - 1);
            MoveSelector();
            RefreshSectors();
            RecomputeSynergies();
        }

        /// <summary>New run: three sides at full HP, all slots emptied, a free
        /// starting Cannon.</summary>
        public void ResetRun()
        {
            for (int i = 0; i < MaxSides; i++)
            {
                if (slots[i] != null)
                {
                    Destroy(slots[i].gameObject);
                    slots[i] = null;
                }
            }
            SelectedSlot = 0;
            Build(MinSides);
            MaxHp = Economy.BaseHp * GameState.Instance.Mods.BaseHpMult;
            Hp = MaxHp;
            Place(ModuleType.Cannon, 0, BigNumber.Zero);
            SelectNextFreeSlot();
        }
    }
}

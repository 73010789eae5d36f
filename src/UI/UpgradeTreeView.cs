using System;
using System.Collections.Generic;
using Perimetro.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>Radial upgrade tree on a map larger than the screen, panned by drag, keys, stick or
    /// wheel. Every branch grows from the hub slot of its module; nodes, links and texts are placed
    /// so they never overlap or cross, and each branch gets a name tag beside its first link.</summary>
    public class UpgradeTreeView
    {
        const float NodeSize = 76f;
        const float ReachX = 2f;
        static readonly string[] BranchKeys = { "branch.core", "branch.cannon", "branch.laser",
            "branch.shield", "branch.collector", "branch.mortar", "branch.slower" };
        static readonly float[] Radii = { 130f, 245f, 365f, 480f };
        public static float ForkOffset = 110f;
        static readonly Color BranchTagColor = new Color(0.45f, 0.84f, 0.96f, 1f);
        static readonly Color LineDim = new Color(0.24f, 0.36f, 0.46f, 1f);
        public static float WorldScale = 5f;
        /// <summary>
        /// Branch values are used as indices 0..count-1 here and in BranchKeys, so the enum must
        /// run from zero without gaps and BranchKeys must follow its order.
        /// </summary>
        static readonly int BranchCount = System.Enum.GetValues(typeof(Branch)).Length;
        public static float SpreadPerExtraBranch = 0.5f; // extra spread per branch past five
        public static float CoreStemLength = 300f; // extra stem for a crowded core branch
        public static float NodeGap = 48f;      // clearance around node frames already placed
        public static float LineClear = 34f;    // minimum distance from any line kept for a frame
        public static float TextLineClear = 26f; // band around a text within which no other line may cross
        public static float TextGap = 30f;      // separation around a text frame
        public static string DebugWhy = "";     // why a climb failed (diagnostic)
        static int[] why = new int[8];
        static readonly Vector2 Center = new Vector2(0f, 10f); // hub near the screen centre; the map fills about the whole screen

        sealed class Layout // escena ya colocada: cajas (marcos/textos) y segmentos candidatos a colisión
        {
            public Rect World;
            public readonly List<Rect> Taken = new List<Rect>();
            public readonly List<(string owner, Rect box)> Frames = new List<(string, Rect)>();
            public readonly List<Rect> Texts = new List<Rect>();
            /// <summary>
            /// Index-aligned with Texts; both lists must always be appended together.
            /// </summary>
            public readonly List<string> TextOwners = new List<string>();
            public readonly List<(Vector2 a, Vector2 b)> Segs = new List<(Vector2, Vector2)>();
        }
        public readonly RectTransform Root;
        readonly Action<UpgradeNode> onBuy;
        RectTransform content, edgeRoot;
        const float TagLaneClear = 50f; // strip kept below the text (TagBack ~30 + margin)
        const float PanSpeed = 900f;   // screen px per second per unit of input (keys/stick; mouse uses its own scale)
        Vector2 pan, viewHalf, panLimit;
        TreeNodeView followed;
        public int LastAttempts, LastViolations;
        public int LastTagRelaxed, LastTagOnLine, LastTagOverlaps, LastTagInline; // texts that broke the layout
        public string LastTagDebug = "";                                          // why each tag moved: pos / level / colliders
        public string LastBadIds = "";                                            // nodes that failed to get a clean route
        string layoutSignature;
        bool following;
        public Vector2 AvoidBottomLeft; // size of a lower-left screen area the followed node is kept out of
        public readonly List<TreeNodeView> Nodes = new List<TreeNodeView>();
        readonly List<(Image line, UpgradeNode from, UpgradeNode to)> links = new List<(Image, UpgradeNode, UpgradeNode)>();
        readonly List<(TreeNodeView node, Image mark)> marks = new List<(TreeNodeView, Image)>();

        public UpgradeTreeView(RectTransform parent, Action<UpgradeNode> onBuy)
        {
            this.onBuy = onBuy;
            Root = UiKit.Rect("TreeView", parent);
            Root.anchorMin = Vector2.zero; Root.anchorMax = Vector2.one;
            Root.offsetMin = Vector2.zero; Root.offsetMax = Vector2.zero;
            // Clipped viewport: the tree lives on a map larger than the screen and slides under it.
            Graphic blocker = Root.gameObject.AddComponent<Image>();
            blocker.color = Color.clear;
            blocker.raycastTarget = true; // catches clicks on empty space so they don't reach the level
            Root.gameObject.AddComponent<TreeDragPan>().OnDelta = DragBy;
            edgeRoot = UiKit.Rect("EdgeMarks", Root);
            edgeRoot.anchorMin = Vector2.zero; edgeRoot.anchorMax = Vector2.one;
            edgeRoot.offsetMin = Vector2.zero; edgeRoot.offsetMax = Vector2.zero;
        }

        static ModuleType TypeOf(Branch b) => b switch
        {
            Branch.Shield => ModuleType.Shield, Branch.Collector => ModuleType.Collector,
            Branch.Laser => ModuleType.Laser, Branch.Mortar => ModuleType.Mortar,
            Branch.Slower => ModuleType.Slower, _ => ModuleType.Cannon,
        };

        public static bool BranchVisible(Branch branch, BaseController b, GameState gs)
        {
            if (branch == Branch.Core) return true;               // la matriz es evolución de un núcleo existente
            if (b != null && b.Count(TypeOf(branch)) > 0) return true; // branch slot is built
            foreach (UpgradeNode n in UpgradeTree.OfBranch(branch))
                if (gs != null && gs.Has(n.Id)) return true;                    // a bought node keeps it in the graph
            return false;
        }

        public void Rebuild(BaseController b, GameState gs)
        {
            int seed0 = gs != null ? gs.TreeSeed : 1;
            var sig = new System.Text.StringBuilder();
            // The signature holds the seed, side count, each slot's module type (-1 when empty)
            // and one visibility bit per branch. Any change to these forces a new layout.
            sig.Append(seed0); sig.Append('|'); sig.Append(b != null ? b.Sides : 3);
            if (b != null)
                for (int i = 0; i < b.Sides; i++)
                { SlotModule m = b.ModuleAt(i); sig.Append(','); sig.Append(m != null ? (int)m.Type : -1); }
            for (int i = 0; i < BranchCount; i++)
                sig.Append(BranchVisible((Branch)i, b, gs) ? '1' : '0');
            string s = sig.ToString();
            // Same map already built -> show it again instead of rebuilding (same seed -> identical result).
            if (content != null && s == layoutSignature)
            { content.gameObject.SetActive(true); Refresh(); return; }
            layoutSignature = s;
            int seed = seed0;
            // Try a few seeds until one gives a clean layout; the first one is the saved seed.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // With seed 1: attempt 1 uses 1008 and attempt 2 uses 1985. Attempt 0 always uses
                // the saved seed, so a clean saved layout comes back unchanged.
                int attemptSeed = attempt == 0 ? seed : seed * 31 + attempt * 977; // diversifies without losing the first
                LastAttempts = attempt + 1;
                if (Build(b, gs, attemptSeed, wide: false) == 0) { LastViolations = 0; return; }
            }
            // 11 marks that every normal attempt failed and the wide pass with the saved seed ran.
            LastAttempts = 11;
            LastViolations = Build(b, gs, seed, wide: true); // best placement (window grows if needed)
        }

        int Build(BaseController b, GameState gs, int seed, bool wide)
        {
            int imperfect = 0;
            if (wide) { LastBadIds = ""; DebugWhy = ""; }

            // Tear down the previous pass
            for (int i = edgeRoot.childCount - 1; i >= 0; i--) { edgeRoot.GetChild(i).gameObject.SetActive(false); UnityEngine.Object.Destroy(edgeRoot.GetChild(i).gameObject); }
            marks.Clear();
            if (content != null)
            { content.gameObject.SetActive(false); UnityEngine.Object.Destroy(content.gameObject); }
            Nodes.Clear(); links.Clear();

            content = UiKit.Rect("Content", Root);
            content.anchorMin = Vector2.zero; content.anchorMax = Vector2.one;
            content.offsetMin = Vector2.zero; content.offsetMax = Vector2.zero;
            RectTransform lineLayer = UiKit.Rect("Lines", content);
            lineLayer.anchorMin = Vector2.zero; lineLayer.anchorMax = Vector2.one;
            lineLayer.offsetMin = Vector2.zero; lineLayer.offsetMax = Vector2.zero;
            RectTransform nodeLayer = UiKit.Rect("Nodes", content);
            nodeLayer.anchorMin = Vector2.zero; nodeLayer.anchorMax = Vector2.one;
            nodeLayer.offsetMin = Vector2.zero; nodeLayer.offsetMax = Vector2.zero;

            int sides = b != null ? b.Sides : 3;
            // Hub polygon: outline plus spokes from the centre to each corner.
            float hubRadius = 62f, apotheme = hubRadius * Mathf.Cos(Mathf.PI / sides); // distance from centre to each edge's midpoint
            for (int i = 0; i < sides; i++)
            {
                float aN = (90f + i * 360f / sides) * Mathf.Deg2Rad;
                float aM = (90f + (i + 1) * 360f / sides) * Mathf.Deg2Rad;
                Vector2 a = Center + new Vector2(Mathf.Cos(aN), Mathf.Sin(aN)) * hubRadius;
                Vector2 m = Center + new Vector2(Mathf.Cos(aM), Mathf.Sin(aM)) * hubRadius;
                Line(nodeLayer, a, m, UiTheme.Cyan, 6f);
                Line(nodeLayer, Center, a, UiTheme.Cyan, 3f);
            }

            // Each visible branch picks a hub slot (its own module sits in it; any other open slot
            // if unbuilt). The slot's own angle is the trunk direction everything else is built around.
            var visible = new List<Branch>();
            for (int bi = 0; bi < BranchCount; bi++)
                if (BranchVisible((Branch)bi, b, gs)) visible.Add((Branch)bi);
            var slotOf = AssignSlots(visible, b, sides); // (slot, offsetDegrees) per visible branch
            Rect vp = Root.rect;
            // A viewport under 200 units (not laid out yet) falls back to a 1920x1080 half-size.
            float halfX = vp.width > 200f ? vp.width * 0.5f : 960f;
            float halfY = vp.height > 200f ? vp.height * 0.5f : 540f;
            viewHalf = new Vector2(halfX, halfY);
            // With halfX 960 and WorldScale 5, the pan reaches ±3840, so the view can reach the
            // world edge at ±4788.
            panLimit = new Vector2(halfX * (WorldScale - 1f), halfY * (WorldScale - 1f));
            pan = Vector2.zero;
            followed = null;
            following = false;
            content.anchoredPosition = Vector2.zero;
            Rect world = Rect.MinMaxRect(-halfX * WorldScale + 12f, -halfY * WorldScale + 12f,
                halfX * WorldScale - 12f, halfY * WorldScale - 12f);

            var L = new Layout { World = world };
            L.Taken.Add(Rect.MinMaxRect(Center.x - hubRadius - 10f, Center.y - hubRadius - 10f,
                                        Center.x + hubRadius + 10f, Center.y + hubRadius + 10f));
            L.Frames.Add(("hub", Rect.MinMaxRect(Center.x - hubRadius, Center.y - hubRadius,
                                                 Center.x + hubRadius, Center.y + hubRadius)));
            // Empty slots get a stub only while some branch is hidden; with every branch visible,
            // no stub is reserved or drawn.
            bool reserveEmpty = visible.Count < BranchCount;
            for (int i = 0; i < sides; i++)
            {
                if (!reserveEmpty) break;
                bool occupied = false;
                foreach (var a in slotOf) if (a.slot == i) { occupied = true; break; }
                if (occupied) continue;
                float ang = SlotAngle(b, i, sides) * Mathf.Deg2Rad;
                var d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                // This must match capP below (apotheme + 70 * (1 + |d.x|)). A side slot (|d.x| =
                // 1) reserves the cap at apotheme + 140, and a top slot at apotheme + 70.
                float run = apotheme + 70f * (1f + 1.0f * Mathf.Abs(d.x)); // same lateral room as a branch tip
                Vector2 p = Center + d * run;
                L.Taken.Add(Rect.MinMaxRect(p.x - 30f, p.y - 30f, p.x + 30f, p.y + 30f));
                L.Frames.Add(("slot" + i, Rect.MinMaxRect(p.x - 24f, p.y - 24f, p.x + 24f, p.y + 24f)));
                // The stub is registered as a segment so links and texts keep clear of it.
                L.Segs.Add((Center + d * apotheme, p)); // the stub out of the edge's own midpoint
            }

            int V = visible.Count;
            var tip = new Vector2[V];        // unit vector toward the branch's tip
            var baseScl = new float[V];      // every branch has its own size
            var axialAmp = new float[V];     // per-branch scale of the sideways fork offset
            var forkSign = new float[V];     // side the forks open to (+1 / -1)
            var radialAmp = new float[V][];  // per-tier radial wobble
            for (int k = 0; k < V; k++)
            {
                // Each branch's stream depends on the seed and its own enum value, not on its
                // place in visible. With seed 1 and value 2 it is 31 + 15838 + 17 = 15886.
                var rb = new System.Random(seed * 31 + (int)visible[k] * 7919 + 17);
                // Removing or adding draws shifts every later value, so each saved seed would give
                // a different layout.
                rb.NextDouble(); rb.NextDouble(); rb.NextDouble(); // keeps the stream identical across builds
                float angle = 0f; // no extra per-branch rotation
                // Ranges: baseScl 0.92–1.20, axialAmp 0.85–1.25, and radialAmp below 0.95–1.10.
                baseScl[k] = 0.92f + (float)rb.NextDouble() * 0.28f;
                axialAmp[k] = 0.85f + (float)rb.NextDouble() * 0.4f;
                forkSign[k] = (rb.NextDouble() < 0.5 ? 1f : -1f);
                radialAmp[k] = new float[Radii.Length];
                for (int r = 0; r < Radii.Length; r++) radialAmp[k][r] = 0.95f + (float)rb.NextDouble() * 0.15f;
                float rot = (SlotAngle(b, slotOf[k].slot, sides) + slotOf[k].offset + angle) * Mathf.Deg2Rad;
                tip[k] = new Vector2(Mathf.Cos(rot), Mathf.Sin(rot));
            }
            float coreLead = 0f;
            for (int k = 0; k < V; k++)
            {
                if (visible[k] != Branch.Core) continue;
                // The core branch takes the hub corner farthest from every other branch; if that is
                // still crowded, it gets a longer free stem before its first node.
                float bestGap = -1f, bestBase = 90f;
                for (int s = 0; s < sides; s++)
                {
                    // Candidates are the hub corners (the same angles as the drawn outline), so
                    // the core never starts at an edge midpoint.
                    float baseA = 90f + 360f * s / sides;
                    float gap = 360f;
                    for (int j = 0; j < V; j++)
                    {
                        if (j == k) continue;
                        float tA = Mathf.Atan2(tip[j].y, tip[j].x) * Mathf.Rad2Deg;
                        gap = Mathf.Min(gap, Mathf.Abs(Mathf.DeltaAngle(baseA, tA)));
                    }
                    if (gap > bestGap) { bestGap = gap; bestBase = baseA; }
                }
                float sideRot = bestBase * Mathf.Deg2Rad;
                tip[k] = new Vector2(Mathf.Cos(sideRot), Mathf.Sin(sideRot));
                // No extra stem once the gap reaches 40 degrees. A 20 degree gap gives 300 * 20 /
                // 40 + 140 = 290, and a 0 degree gap gives 440.
                if (bestGap < 40f) coreLead = CoreStemLength * (40f - bestGap) / 40f + 140f;
            }
            var branchTexts = new Text[V];
            var branchFirst = new Vector2[V][];
            for (int k = 0; k < V; k++)
                branchTexts[k] = UiKit.LocLabel(nodeLayer, "Branch" + k, BranchKeys[(int)visible[k]], 28,
                                                TextAnchor.MiddleCenter, BranchTagColor);

            for (int k = 0; k < V; k++)
            {
                Branch branch = visible[k];
                Vector2 tipK = tip[k];
                float scl0 = 1f + 1.0f * Mathf.Abs(tipK.x);     // more sideways reach for side tips
                // Seven visible branches give 1 + 0.5 * 2 = 2; five or fewer give 1.
                float spread = Mathf.Max(1f, 1f + SpreadPerExtraBranch * (V - 5)); // every branch: radii grow past five
                List<UpgradeNode> nodes = UpgradeTree.OfBranch(branch);
                Vector2 perp = new Vector2(-tipK.y, tipK.x);
                var byId = new Dictionary<string, Vector2>();
                float extraAlong = 0f;

                // Every node starts at its tier's radius along the branch; FindSpot then searches
                // nearby for a spot where its frame, text and links stay clear. In a normal pass the
                // first node that finds no clean spot rejects the whole seed.
                foreach (UpgradeNode node in nodes)
                {
                    int ti = Mathf.Clamp(node.Tier, 0, Radii.Length - 1);
                    // Example: hexagon apotheme 53.7, tier 0 (130), side tip (scl0 2), unit amps
                    // and spread 1 give R ≈ 313.7. Tiers above the last radius use the last one.
                    float R = apotheme + Radii[ti] * scl0 * baseScl[k] * radialAmp[k][ti] * spread + extraAlong + (branch == Branch.Core ? coreLead : 0f);
                    // The fork offset is node.Side * 110 * axialAmp, flipped by the branch's
                    // random side sign.
                    Vector2 pos = Center + tipK * R + perp * (node.Side * ForkOffset * axialAmp[k] * forkSign[k]);
                    // Branches within 30 degrees of horizontal (|y| < 0.5) always get side 0.
                    // Forked nodes pick -1 or 1 by which side of the trunk point they fall on.
                    int side = Mathf.Abs(tipK.y) < 0.5f ? 0 : node.Side != 0 ? (pos.x < Center.x + tipK.x * R ? -1 : 1) : // side forks put the text away from the trunk
                        (node.Tier == 0 ? (tipK.x < -0.3f ? 1 : tipK.x > 0.3f ? -1 : 1) : (tipK.x < -0.3f ? -1 : 1));
                    var view = TreeNodeView.Create(nodeLayer, node, pos, NodeSize, side);
                    view.OnBuy = onBuy;
                    Nodes.Add(view);

                    var parents = new List<string>(node.Parents());
                    var parentPts = new List<Vector2>();
                    // Core starts at the hub corner it points to (hubRadius); other branches start
                    // at the edge midpoint (apotheme).
                    if (parents.Count == 0) parentPts.Add(Center + tipK * (branch == Branch.Core ? hubRadius : apotheme)); // tier-0: starts at its own base
                    else foreach (string id in parents) parentPts.Add(byId[id]);

                    pos = FindSpot(view, Center, pos, side, L, parentPts, parents, node.Id, wide, out float pushed,
                                   out bool clean, out int chosenSide, out List<Vector2[]> chosenRoutes);
                    // Set only for a parentless node. If a branch has none, the tag falls back to
                    // a 200-unit upward segment from the centre.
                    if (parents.Count == 0 && chosenRoutes.Count > 0) branchFirst[k] = chosenRoutes[0];
                    if (!clean)
                    {
                        imperfect++;
                        if (wide) LastBadIds += node.Id + " ";
                        // Leaves a half-built content behind; the next Build call always destroys
                        // it first.
                        if (!wide) return imperfect; // the next seed is tried
                    }
                    // Pushes add up along the branch: every later node starts farther out by what
                    // earlier nodes were pushed.
                    extraAlong += pushed;
                    byId[node.Id] = pos;

                    view.Rect.anchoredPosition = pos;
                    view.SetLabelSide(chosenSide);
                    for (int i = 0; i < chosenRoutes.Count; i++)
                    {
                        Vector2[] r = chosenRoutes[i];
                        // Routes are in parent order. A tier-0 link gets a null parent, which
                        // Refresh treats as bought.
                        UpgradeNode p = i < parents.Count ? UpgradeTree.Find(parents[i]) : null;
                        for (int j = 0; j + 1 < r.Length; j++)
                            links.Add((Line(lineLayer, r[j], r[j + 1], LineDim, 5f, join: r.Length > 2), p, node));
                    }
                }
            }

            // Branch labels go after every node and line: the tag always gets the freest centre left,
            // the same standing as the nodes' own texts.
            PlaceBranchTags(branchTexts, branchFirst, L, hubRadius + 4f);

            for (int i = 0; i < sides; i++)
            {
                bool occupied = false;
                foreach (var a in slotOf) if (a.slot == i) { occupied = true; break; }
                if (occupied) continue;
                if (!reserveEmpty) break;

                float ang = SlotAngle(b, i, sides) * Mathf.Deg2Rad;
                var d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                float scl0e = 1f + 1.0f * Mathf.Abs(d.x); // more sideways reach for side tips
                Vector2 baseP = Center + d * apotheme;
                Vector2 capP = Center + d * (apotheme + 70f * scl0e);
                Line(lineLayer, baseP, capP, new Color(0.10f, 0.20f, 0.28f, 1f), 4f);
                Image cap = UiKit.Block(nodeLayer, "EmptySide" + i, new Color(0.10f, 0.20f, 0.28f, 1f));
                UiKit.Place(cap.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), capP, new Vector2(44, 44));
                cap.raycastTarget = false;
                // A filled navy disc with a "+" drawn over it.
                Image inner = UiKit.Block(cap.rectTransform, "Inner", UiTheme.Navy);
                inner.rectTransform.anchorMin = Vector2.zero; inner.rectTransform.anchorMax = Vector2.one;
                inner.rectTransform.offsetMin = new Vector2(3f, 3f); inner.rectTransform.offsetMax = new Vector2(-3f, -3f);
                inner.raycastTarget = false;
                Graphic plus = UiKit.Label(cap.rectTransform, "Plus", "+", 34, TextAnchor.MiddleCenter,
                                           new Color(0.24f, 0.36f, 0.46f, 1f));
                plus.rectTransform.anchorMin = Vector2.zero; plus.rectTransform.anchorMax = Vector2.one;
                plus.rectTransform.offsetMin = Vector2.zero; plus.rectTransform.offsetMax = Vector2.zero;
            }

            // Edge marks: arrows at the screen border pointing to off-screen nodes; clicking one pans to it
            foreach (TreeNodeView view in Nodes)
            {
                GameObject go = new GameObject("Edge_" + view.Node.Id, typeof(RectTransform));
                go.transform.SetParent(edgeRoot, false);
                Image mark = go.AddComponent<Image>();
                mark.sprite = UiShapes.Triangle; mark.raycastTarget = true;
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(30f, 30f);
                var target = view;
                go.AddComponent<EdgeMark>().OnClick = () => PanTo(target);
                go.SetActive(false);
                marks.Add((view, mark));
            }
            edgeRoot.SetAsLastSibling();

            Refresh();
            return imperfect;
        }

        public void Tick(float dt, TreeNodeView selected)
        {
            if (content == null) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            var gp = UnityEngine.InputSystem.Gamepad.current;
            var ms = UnityEngine.InputSystem.Mouse.current;
            Vector2 key = Vector2.zero;
            if (kb != null)
            {
                if (kb.aKey.isPressed) key.x += 1f;
                if (kb.dKey.isPressed) key.x -= 1f;
                if (kb.wKey.isPressed) key.y -= 1f;
                if (kb.sKey.isPressed) key.y += 1f;
            }
            if (gp != null) key += new Vector2(-gp.rightStick.x.ReadValue(), -gp.rightStick.y.ReadValue());
            // Keys/stick move the map like UE4's scroll box: the world follows the fingers, so the map
            // moves opposite to the key direction (same sign the wheel below already uses).
            bool manual = key.sqrMagnitude > 0.01f;
            pan += key * (PanSpeed * dt);
            if (ms != null)
            {
                float scroll = ms.scroll.ReadValue().y;
                // Only the sign of the scroll is used: each frame with scroll moves 140 units.
                if (Mathf.Abs(scroll) > 0.01f) { pan.y += -Mathf.Sign(scroll) * 140f; manual = true; }
            }
            if (manual) following = false;
            // Selecting a different node restarts following in the same frame manual input
            // cancelled it; selecting nothing stops it.
            if (selected != followed) { followed = selected; following = selected != null; }
            if (following && followed != null)
            {
                Vector2 childAt = ((RectTransform)followed.transform).anchoredPosition + pan; // node's position on screen
                float gapX = 240f, gapTop = 170f, gapBottom = 200f;
                Vector2 target = pan;
                // With viewHalf.x 960 and gapX 240, the node is kept within ±720 on screen; a node
                // at 900 moves the target by 180.
                if (childAt.x > viewHalf.x - gapX) target.x -= childAt.x - (viewHalf.x - gapX);
                if (childAt.x < -viewHalf.x + gapX) target.x += (-viewHalf.x + gapX) - childAt.x;
                if (childAt.y > viewHalf.y - gapTop) target.y -= childAt.y - (viewHalf.y - gapTop);
                if (childAt.y < -viewHalf.y + gapBottom) target.y += (-viewHalf.y + gapBottom) - childAt.y;
                // Lower-left zone held by another element: keep the node out of it.
                if (AvoidBottomLeft.x > 0f)
                {
                    float x0 = -viewHalf.x + AvoidBottomLeft.x + 150f, y0 = -viewHalf.y + AvoidBottomLeft.y + TagLaneClear;
                    Vector2 sp = childAt + (target - pan); // where the node ends up on screen
                    if (sp.x < x0 && sp.y < y0)
                    {
                        float dx = x0 - sp.x, dy = y0 - sp.y;
                        // Only the axis needing the smaller shift moves.
                        if (dx <= dy) target.x += dx; else target.y += dy; // shortest way out of the corner
                    }
                }
                // About 18% of the remaining gap per frame at 60 fps, independent of frame rate.
                pan = Vector2.Lerp(pan, target, 1f - Mathf.Exp(-12f * dt)); // eases in instead of snapping
                if ((target - pan).sqrMagnitude < 1f) following = false;
            }
            pan.x = Mathf.Clamp(pan.x, -panLimit.x, panLimit.x);
            pan.y = Mathf.Clamp(pan.y, -panLimit.y, panLimit.y);
            content.anchoredPosition = pan;
            UpdateEdgeMarks();
        }

        // Press-drag on the card grabs the map: the map follows the finger (like UE4's scroll box).
        // No rubber band: limits are sharp.
        void DragBy(Vector2 screenDelta)
        {
            if (content == null) return;
            // Example: Root 1080 units tall on a 1440-pixel screen gives 0.75. Max guards a zero
            // height.
            float scale = viewHalf.y * 2f / Mathf.Max(1f, Screen.height); // map px per screen px
            pan += screenDelta * scale;
            pan.x = Mathf.Clamp(pan.x, -panLimit.x, panLimit.x);
            pan.y = Mathf.Clamp(pan.y, -panLimit.y, panLimit.y);
            following = false;
            content.anchoredPosition = pan;
        }

        /// <summary>Re-center the view on a node's actual position (used when the editor reopens on it).</summary>
        public void PanTo(TreeNodeView node)
        {
            if (node == null) return;
            // The node lands at the screen centre unless clamping near the world edge stops the
            // pan short.
            pan = -((RectTransform)node.transform).anchoredPosition;
            pan.x = Mathf.Clamp(pan.x, -panLimit.x, panLimit.x);
            pan.y = Mathf.Clamp(pan.y, -panLimit.y, panLimit.y);
            following = false;
            if (content != null) content.anchoredPosition = pan;
        }

        void UpdateEdgeMarks()
        {
            GameState gs = GameState.Instance;
            float marginX = viewHalf.x - 28f, marginTop = viewHalf.y - 28f, marginBottom = viewHalf.y - 100f; // lower edge keeps the parent banner free
            var placed = new List<Vector2>();
            // free marks are placed first, so they win a clash with any other mark
            for (int pass = 0; pass < 2; pass++)
            foreach (var (view, mark) in marks)
            {
                int st = gs != null ? gs.Status(view.Node) : (int)NodeStatus.Locked;
                bool isFree = st == (int)NodeStatus.Free;
                if ((pass == 0) != isFree) continue;
                Vector2 screen = ((RectTransform)view.transform).anchoredPosition + pan;
                // Unavailable nodes never get a mark.
                if ((Mathf.Abs(screen.x) < marginX && screen.y < marginTop && screen.y > -marginBottom) ||
                    st == (int)NodeStatus.Unavailable) { if (mark.gameObject.activeSelf) mark.gameObject.SetActive(false); continue; }
                // Projects the screen vector onto the inner margin box by the smaller axis ratio.
                // (2000, 500) with marginX 932 and marginTop 512 gives ratios 0.466 and 1.024, so
                // the mark sits at (932, 233).
                float scl = Mathf.Abs(screen.x) > 0.01f ? marginX / Mathf.Abs(screen.x) : float.MaxValue;
                float capY = screen.y > 0f ? marginTop : marginBottom;
                float sclY = Mathf.Abs(screen.y) > 0.01f ? capY / Mathf.Abs(screen.y) : float.MaxValue;
                Vector2 border = screen * Mathf.Min(scl, sclY);
                bool clash = false;
                foreach (Vector2 q in placed)
                    if ((q - border).sqrMagnitude < 40f * 40f) { clash = true; break; }
                if (clash) { if (mark.gameObject.activeSelf) mark.gameObject.SetActive(false); continue; }
                placed.Add(border);

                RectTransform rt = (RectTransform)mark.transform;
                rt.anchoredPosition = border;
                rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(screen.y, screen.x) * Mathf.Rad2Deg - 90f);
                mark.color = st == (int)NodeStatus.Prereq ? UiTheme.Ice
                           : st == (int)NodeStatus.Ready ? new Color(0.10f, 0.55f, 0.68f, 1f)
                           : st == (int)NodeStatus.Free ? UiTheme.Orange
                           : new Color(0.25f, 0.38f, 0.48f, 1f);
                if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
            }
        }

        // Distance from a point to one segment; 0 when it falls on the segment.
        static float DistToSeg(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a; float l2 = ab.sqrMagnitude;
            // A segment shorter than 0.01 is treated as the point a.
            float t = l2 < 1e-4f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2);
            return (p - (a + ab * t)).magnitude;
        }

        // Places and registers every branch tag beside the first segment of the branch's first link,
        // on whichever side has room. Each level relaxes the clearance to other lines and the ratio by
        // which the own line must be nearer than any other line; the last level drops the ratio. If
        // nothing fits, the tag sits on its own line over a backing plate.
        void PlaceBranchTags(Text[] tags, Vector2[][] firstRoute, Layout L, float hubClear)
        {
            Rect hub = Rect.MinMaxRect(Center.x - hubClear, Center.y - hubClear,
                                       Center.x + hubClear, Center.y + hubClear);
            LastTagRelaxed = LastTagOnLine = LastTagOverlaps = LastTagInline = 0; LastTagDebug = "";
            for (int k = 0; k < tags.Length; k++)
            {
                Text tag = tags[k];
                float tw = Mathf.Min(tag.preferredWidth, 220f), th = 34f;
                Vector2[] r = firstRoute[k];
                Vector2 a0 = r != null && r.Length >= 2 ? r[0] : Center;
                Vector2 a1 = r != null && r.Length >= 2 ? r[1] : Center + Vector2.up * 200f;
                Vector2 seg = a1 - a0; float len = seg.magnitude;
                Vector2 dir = len > 0.01f ? seg / len : Vector2.up, perpU = new Vector2(-dir.y, dir.x);
                bool ok = false; Vector2 pos = (a0 + a1) * 0.5f + perpU * 36f; Rect rect = default;

                int level = -1, takenRejects = 0, lineRejects = 0, ratioRejects = 0;
                // Levels relax line clearance 22, 16, 12, 8 and the nearest-line ratio 1.8, 1.4,
                // 1.15. A ratio of 0 can never reject, so the last level drops that check.
                foreach (var (lineClear, minRatio) in new[] { (22f, 1.8f), (16f, 1.4f), (12f, 1.15f), (8f, 0f) })
                {
                    if (ok) break;
                    level++;
                    float best = float.MaxValue;
                    // Candidates on both sides of the first segment, near its middle first;
                    // the cheapest clean one wins.
                    float[] nudges = { 0.5f, 0.42f, 0.58f, 0.34f, 0.66f, 0.26f, 0.74f, 0.18f, 0.82f };
                    for (int ni = 0; ni < nudges.Length; ni++)
                    for (int i = 0; i < 14; i++)
                    for (int s = 0; s < 2; s++)
                    {
                        float side = s == 0 ? 1f : -1f;
                        float d = 24f + i * 8f;
                        Vector2 c = Vector2.Lerp(a0, a1, nudges[ni]) + perpU * (d * side);
                        // d = 24 + 8i, penalty = 3d + 80 * |nudge - 0.5|. Middle at i 0 costs 72,
                        // nudge 0.42 costs 78.4, and middle at i 1 costs 96, so sliding along the
                        // segment beats stepping out.
                        float pen = d * 3f + Mathf.Abs(nudges[ni] - 0.5f) * 80f;
                        // Candidates are not visited in cost order, so the whole grid runs and
                        // only cheaper ones are tested.
                        if (pen >= best) continue;
                        Rect br = Rect.MinMaxRect(c.x - tw * 0.5f - 4f, c.y - th * 0.5f,
                                                  c.x + tw * 0.5f + 4f, c.y + th * 0.5f);
                        bool hit = br.Overlaps(hub);
                        for (int f = 0; f < L.Frames.Count && !hit; f++)
                            if (br.Overlaps(Grow(L.Frames[f].box, 6f))) hit = true;
                        for (int x = 0; x < L.Texts.Count && !hit; x++)
                            if (br.Overlaps(Grow(L.Texts[x], 6f))) hit = true;
                        if (hit) { takenRejects++; continue; }
                        float pole = float.MaxValue, other = float.MaxValue;
                        for (int n = 0; n < L.Segs.Count; n++)
                        {
                            (Vector2 sa, Vector2 sb) = L.Segs[n];
                            // The own segment is recognised by endpoints within 2 units of the
                            // first route's first segment.
                            bool own = (sa - a0).sqrMagnitude < 4f && (sb - a1).sqrMagnitude < 4f;
                            // The own line only needs 6 units of clearance so the tag can sit
                            // close beside it.
                            if (SegmentHitsRect(sa, sb, Grow(br, own ? 6f : lineClear))) { hit = true; break; }
                            float dl = DistToSeg(c, sa, sb); // centre depth, own line vs crowd
                            if (own) pole = Mathf.Min(pole, dl); else other = Mathf.Min(other, dl);
                        }
                        if (hit) { lineRejects++; continue; }
                        // the own line must stay clearly the nearest one
                        if (other < pole * minRatio) { ratioRejects++; continue; }
                        best = pen;
                        pos = c;
                        rect = br;
                        ok = true;
                    }
                }
                // Levels 2 and 3 count as relaxed even when a spot was found.
                if (!ok || level >= 2)
                {
                    LastTagRelaxed++;
                    LastTagDebug += tag.text + ": nivel " + level + " encontrada " + ok + " rechazos(taken/linea/ratio acumulados) " +
                                    takenRejects + "/" + lineRejects + "/" + ratioRejects + " seg0=" + a0 + "->" + a1 + "; ";
                }
                if (!ok)
                {
                    var box = Rect.MinMaxRect(Mathf.Min(a0.x, a1.x) - 150, Mathf.Min(a0.y, a1.y) - 150, Mathf.Max(a0.x, a1.x) + 150, Mathf.Max(a0.y, a1.y) + 150);
                    for (int i = 0; i < L.Frames.Count; i++) if (box.Overlaps(L.Frames[i].box)) LastTagDebug += " F[" + L.Frames[i].owner + " " + L.Frames[i].box + "]";
                    for (int i = 0; i < L.Texts.Count; i++) if (box.Overlaps(L.Texts[i])) LastTagDebug += " T[" + L.TextOwners[i] + " " + L.Texts[i] + "]";
                }
                bool inline = false;
                if (!ok)
                {
                    // No clean spot: the tag sits on its own line, over a backing plate.
                    inline = true;
                    LastTagInline++;
                    pos = Vector2.Lerp(a0, a1, 0.5f);
                    float[] st = { 0.5f, 0.42f, 0.58f, 0.34f, 0.66f, 0.26f, 0.74f };
                    foreach (float ratio in st)
                    {
                        Vector2 p = Vector2.Lerp(a0, a1, ratio);
                        var rr = Rect.MinMaxRect(p.x - tw * 0.5f - 6f, p.y - 15f, p.x + tw * 0.5f + 6f, p.y + 15f);
                        bool overl = rr.Overlaps(hub);
                        for (int i = 0; i < L.Frames.Count && !overl; i++) if (rr.Overlaps(Grow(L.Frames[i].box, 4f))) overl = true;
                        for (int i = 0; i < L.Texts.Count && !overl; i++) if (rr.Overlaps(Grow(L.Texts[i], 4f))) overl = true;
                        if (!overl) { pos = p; break; }
                    }
                    rect = Rect.MinMaxRect(pos.x - tw * 0.5f - 6f, pos.y - 15f, pos.x + tw * 0.5f + 6f, pos.y + 15f);
                    Image backing = UiKit.Block(tag.rectTransform.parent, "TagBack" + k, UiTheme.Navy);
                    UiKit.Place(backing.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, new Vector2(tw + 12, 30));
                    backing.raycastTarget = false;
                    // Inserting at the tag's index moves the tag one place later, so it draws
                    // above the plate.
                    backing.transform.SetSiblingIndex(tag.transform.GetSiblingIndex()); // drawn just below the tag
                }
                UiKit.Place(tag.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, new Vector2(Mathf.Max(tw + 20f, 60f), 34f));
                if (!inline) for (int s = 0; s < L.Segs.Count; s++)
                        if (SegmentHitsRect(L.Segs[s].a, L.Segs[s].b, rect)) { LastTagOnLine++; break; }

                // Violation tallies
                for (int i = 0; i < L.Texts.Count; i++) if (rect.Overlaps(L.Texts[i])) { LastTagOverlaps++; break; }
                for (int i = 0; i < L.Frames.Count; i++) if (rect.Overlaps(L.Frames[i].box)) { LastTagOverlaps++; break; }

                L.Taken.Add(Grow(rect, TextGap));
                // Later tags avoid this one through the Texts list, grown by 6.
                L.Texts.Add(rect);
                L.TextOwners.Add("tag");
            }
        }

        static Rect Grow(Rect r, float m) => Rect.MinMaxRect(r.xMin - m, r.yMin - m, r.xMax + m, r.yMax + m);

        // A route is beaten by a proper crossing with any placed segment, by coming too close to a
        // frame or text (the parent's own are exempt), or by running through the node's own text.
        static bool RouteHits(Vector2[] pts, string parentId, Rect selfText, Layout L)
        {
            for (int a = 0; a + 1 < pts.Length; a++)
            {
                Vector2 p0 = pts[a], p1 = pts[a + 1];
                for (int s = 0; s < L.Segs.Count; s++)
                    if (SegmentsCross(p0, p1, L.Segs[s].a, L.Segs[s].b)) return true;
                // the parent's own frame and text don't count; any other keeps 34 u / 26 u clear.
                for (int f = 0; f < L.Frames.Count; f++)
                    if (L.Frames[f].owner != parentId && SegmentHitsRect(p0, p1, Grow(L.Frames[f].box, LineClear))) return true;
                for (int x = 0; x < L.Texts.Count; x++)
                    if (L.TextOwners[x] != parentId && SegmentHitsRect(p0, p1, Grow(L.Texts[x], TextLineClear))) return true;
                if (SegmentHitsRect(p0, p1, Grow(selfText, TextLineClear))) return true;
            }
            return false;
        }

        /// <summary>Searches along and around the node's direction from the hub for a spot where its
        /// frame, text and links to its parents stay clear; moving farther or bending costs penalty, so
        /// the nearest clean spot wins. The wide pass searches farther if nothing clean was found. The
        /// chosen spot is registered in the layout.</summary>
        static Vector2 FindSpot(TreeNodeView view, Vector2 pivot, Vector2 pos, int prefSide, Layout L, List<Vector2> parentPts,
                                List<string> parentIds, string selfId, bool wide,
                                out float pushed, out bool clean, out int chosenSide, out List<Vector2[]> chosenRoutes)
        {
            System.Array.Clear(why, 0, why.Length);
            Vector2 off = pos - pivot;
            float baseDist = off.magnitude;
            float baseAngle = Mathf.Atan2(off.y, off.x) * Mathf.Rad2Deg;
            float bestScore = float.MaxValue, pushAlong = 0f;
            Vector2 bestPos = pos;
            int bestSide = prefSide;
            Rect bestNode = default, bestText = default;
            List<Vector2[]> bestRoutes = null;
            // preferred text side first, then the others
            var sideOrder = new int[4];
            sideOrder[0] = prefSide;
            int rest = 1;
            foreach (int so in new[] { 1, -1, 0, 2 })
                if (so != prefSide) sideOrder[rest++] = so;
            // The wide second pass runs only when the first found nothing clean (bestScore is
            // still at least 1e6).
            for (int si = 0; si < (wide ? 2 : 1) && bestScore >= 1e6f; si++)
            {
                int maxDir = si == 0 ? 26 : 60; // the wide pass searches farther out
                int maxBend = si == 0 ? 14 : 36; // and at wider angles
            // Along steps are 30 units: from -90 to 780 in the first pass, and up to 1800 in the
            // wide one.
            for (int di = -3; di <= maxDir; di++)
            {
                float along = (di) * 30f;
                for (int bi = 0; bi <= maxBend; bi++)
                {
                    // Bend sequence is 0, +10, -10, +20, -20 and so on; the first pass reaches ±70
                    // degrees (bi 14) and the wide pass ±180 (bi 36), so the wide pass covers the
                    // whole circle.
                    float bend = bi == 0 ? 0f : (bi + 1) / 2 * 10f * (bi % 2 == 1 ? 1f : -1f);
                    // Straight along the branch direction, bent left and right in steps; a child never
                    // goes far behind its own start (di >= -3).
                    float dist = Mathf.Max(60f, baseDist + along);
                    // 0.0175 is about one degree in radians, so the second term is 0.8 times the
                    // arc length of the bend. For example, a 10 degree bend at distance 300 costs
                    // about 42, while pushing 30 units outward costs 30, so short pushes beat
                    // bends.
                    float dirPenalty = Mathf.Abs(along) + Mathf.Abs(bend) * dist * 0.0175f * 0.8f;
                    if (dirPenalty >= bestScore) continue;
                    float ang = (baseAngle + bend) * Mathf.Deg2Rad;
                    Vector2 cand = pivot + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist;

                    var box = new Rect(cand.x - 38f, cand.y - 38f, NodeSize, NodeSize); // 76² node square
                    bool massHit = box.xMin < L.World.xMin || box.xMax > L.World.xMax ||
                                   box.yMin < L.World.yMin || box.yMax > L.World.yMax;
                    if (massHit) { why[0]++; }
                    for (int t = 0; t < L.Taken.Count && !massHit; t++)
                        if (box.Overlaps(L.Taken[t])) { massHit = true; why[1]++; } // the frame is checked first:
                    for (int s = 0; s < L.Segs.Count && !massHit; s++)               // it cannot bend its way out
                        if (SegmentHitsRect(L.Segs[s].a, L.Segs[s].b, Grow(box, LineClear))) { massHit = true; why[2]++; }
                    if (massHit) continue;
                    why[3]++; // frame is clear: whatever fails from here on is the text or a link

                    for (int attempt = 0; attempt < sideOrder.Length; attempt++)
                    {
                        int tSide = sideOrder[attempt];
                    Rect tr = view.TextRect(tSide, cand);
                    float tWeight = 0f;
                    if (tr.xMin < L.World.xMin || tr.xMax > L.World.xMax || tr.yMin < L.World.yMin || tr.yMax > L.World.yMax)
                        tWeight += 1e6f;
                    for (int t = 0; t < L.Taken.Count && tWeight == 0f; t++)
                        if (tr.Overlaps(L.Taken[t])) { tWeight += 1e6f; }
                    for (int s = 0; s < L.Segs.Count && tWeight == 0f; s++)
                        if (SegmentHitsRect(L.Segs[s].a, L.Segs[s].b, Grow(tr, TextLineClear))) { tWeight += 1e6f; }

                    // One link per parent: straight if clean, else one of the two L-shaped bends.
                    var routes = new List<Vector2[]>();
                    float routeCost = 0f;
                    if (tWeight == 0f)
                    {
                        for (int i = 0; i < parentPts.Count; i++)
                        {
                            Vector2 from = parentPts[i];
                            bool fromHub = parentIds.Count == 0; // origin of the hub
                            string owner = fromHub ? "hub" : (i < parentIds.Count ? parentIds[i] : null);
                            var route = new[] { from, cand };
                            if (RouteHits(route, owner, tr, L)) // secondary bend: allowed, must be clean
                            {
                                // The link from the base cannot bend; if its straight line is hit,
                                // the spot is dirty.
                                if (fromHub) { tWeight += 1e6f; why[4]++; routes.Add(route); continue; } // the hub's line goes straight
                                // The two L-shaped routes: vertical first then horizontal, or
                                // horizontal first then vertical.
                                var onCorner = new[] { from, new Vector2(from.x, cand.y), cand };
                                var onCantil = new[] { from, new Vector2(cand.x, from.y), cand };
                                if (!RouteHits(onCorner, owner, tr, L)) { route = onCorner; routeCost += 80f; }
                                else if (!RouteHits(onCantil, owner, tr, L)) { route = onCantil; routeCost += 80f; }
                                else { tWeight += 1e6f; } // both corner bends cross: overlap > line
                            }
                            routes.Add(route);
                        }
                        // the node's own links must not cross each other
                        for (int ra = 0; ra < routes.Count && tWeight == 0f; ra++)
                        for (int rb = ra + 1; rb < routes.Count && tWeight == 0f; rb++)
                        for (int pa = 0; pa + 1 < routes[ra].Length && tWeight == 0f; pa++)
                        for (int pb = 0; pb + 1 < routes[rb].Length; pb++)
                            if (SegmentsCross(routes[ra][pa], routes[ra][pa + 1], routes[rb][pb], routes[rb][pb + 1])) { tWeight += 1e6f; break; }
                    }
                    else
                        foreach (Vector2 f in parentPts) routes.Add(new[] { f, cand }); // for the excuse output

                    // Each violation adds 1e6, so any clean candidate beats every dirty one. Among
                    // clean ones, a bent link costs 80 and a non-preferred text side costs 8.
                    float score = tWeight + dirPenalty + routeCost + (attempt == 0 ? 0f : 8f);
                    if (score < bestScore)
                    {
                        bestScore = score; bestPos = cand; pushAlong = along; bestSide = tSide;
                        bestNode = box; bestText = tr; bestRoutes = routes;
                    }
                    // Only a clean side ends the side loop; dirty sides keep trying so the least
                    // bad one can still be kept.
                    if (tWeight == 0f) break; // first clean text side in the list wins
                    } // sides
                } // bends
            } // directions
            } // passes
            clean = bestScore < 1e6f;
            if (!clean) DebugWhy += selfId + ": mundo " + why[0] + " taken " + why[1] + " segs " + why[2] + " marcoOK " + why[3] + " rutaHub " + why[4] + " | ";
            // Null only when every candidate failed the frame check. The node then takes its
            // starting spot with straight links and its preferred text side.
            if (bestRoutes == null)       // no clean path anywhere: keep the searched fan (excuse output)
            {
                bestRoutes = new List<Vector2[]>();
                foreach (Vector2 from in parentPts) bestRoutes.Add(new[] { from, bestPos });
                bestNode = new Rect(bestPos.x - 38f, bestPos.y - 38f, NodeSize, NodeSize);
                bestText = view.TextRect(bestSide, bestPos);
            }

            // The spot is registered even when it is not clean, so later nodes still steer around
            // it.
            L.Taken.Add(Grow(bestNode, NodeGap));
            L.Taken.Add(Grow(bestText, NodeGap));
            L.Frames.Add((selfId, bestNode));
            L.Texts.Add(bestText);
            L.TextOwners.Add(selfId);
            foreach (Vector2[] r in bestRoutes)
                for (int i = 0; i + 1 < r.Length; i++) L.Segs.Add((r[i], r[i + 1]));

            // Only outward pushes are passed on; a spot pulled inward (di < 0) does not shorten
            // the rest of the branch.
            pushed = Mathf.Max(0f, pushAlong);
            chosenSide = bestSide;
            chosenRoutes = bestRoutes;
            return bestPos;
        }

        // Proper crossing of two segments (endpoint touches do not count), 3 units of breathing room.

        static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            const float r = 3f;
            const float r2 = r * r;
            // Endpoints within 3 units count as touching, so links that share a parent or child
            // point never count as crossing.
            if ((a - c).sqrMagnitude < r2 || (a - d).sqrMagnitude < r2 ||
                (b - c).sqrMagnitude < r2 || (b - d).sqrMagnitude < r2) return false;
            float d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            // Strict signs: collinear or touching configurations (a zero cross product) are not
            // crossings.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        static float Cross(Vector2 o, Vector2 p, Vector2 q) => (p.x - o.x) * (q.y - o.y) - (p.y - o.y) * (q.x - o.x);

        // A segment hits a rect when it ends inside it, or it crosses any of the rect's four edges
        // (a line THROUGH the frame with both ends outside counts as an overlap).
        static bool SegmentHitsRect(Vector2 a, Vector2 b, Rect r)
        {
            if (r.Contains(a) || r.Contains(b)) return true;
            Vector2 bl = new Vector2(r.xMin, r.yMin), br = new Vector2(r.xMax, r.yMin);
            Vector2 tl = new Vector2(r.xMin, r.yMax), tr = new Vector2(r.xMax, r.yMax);
            return SegmentsCrossStrict(a, b, bl, br) || SegmentsCrossStrict(a, b, br, tr) ||
                   SegmentsCrossStrict(a, b, tr, tl) || SegmentsCrossStrict(a, b, tl, bl);
        }

        static bool SegmentsCrossStrict(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        static float OverlapArea(Rect a, Rect b)
        {
            float w = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float h = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            return (w > 0f && h > 0f) ? w * h : 0f;
        }

        // Radial angle of hub slot i. Without a base (tests, odd viewports) the slots are still
        // spread evenly.
        static float SlotAngle(BaseController b, int slot, int sides)
            => b != null ? b.SlotAngleDegrees(slot) : 90f + 360f * slot / sides + 180f / sides;

        // Each branch takes the hub slot that already carries its module. Branches without a built
        // module get the free slots nearest the front (90 degrees) first; if none is free, they share
        // a slot with a +-22 degree offset. Core takes no slot.
        static List<(int slot, float offset)> AssignSlots(List<Branch> visible, BaseController b, int sides)
        {
            var result = new List<(int slot, float offset)>();
            for (int i = 0; i < visible.Count; i++) result.Add((-1, 0f));
            var taken = new HashSet<int>();
            for (int bi = 0; bi < visible.Count; bi++)
            {
                if (visible[bi] == Branch.Core || b == null) continue;
                ModuleType mt = TypeOf(visible[bi]);
                for (int i = 0; i < sides; i++)
                {
                    SlotModule m = b.ModuleAt(i);
                    // A branch takes the first slot carrying its module type that no earlier
                    // branch has claimed.
                    if (m != null && m.Type == mt && !taken.Contains(i))
                    { result[bi] = (i, 0f); taken.Add(i); break; }
                }
            }
            var free = new List<int>();
            for (int i = 0; i < sides; i++) free.Add(i);
            // Slots nearest the front (90°) come first.
            free.Sort((x, y) => Mathf.Abs(Mathf.DeltaAngle(SlotAngle(b, x, sides), 90f))
                             .CompareTo(Mathf.Abs(Mathf.DeltaAngle(SlotAngle(b, y, sides), 90f))));
            int extra = 0;
            for (int bi = 0; bi < visible.Count; bi++)
            {
                // Core always keeps slot -1; its direction is chosen later from the hub corners.
                if (result[bi].slot >= 0 || visible[bi] == Branch.Core) continue;
                int take = -1;
                foreach (int i in free) if (!taken.Contains(i)) { take = i; break; }
                if (take >= 0) { result[bi] = (take, 0f); taken.Add(take); }
                else { result[bi] = (free[extra % free.Count], (extra / free.Count % 2 == 0 ? 1f : -1f) * 22f); extra++; } // +-22: full hub coverage, inside the frame
            }
            return result;
        }

        static Image Line(RectTransform parent, Vector2 from, Vector2 to, Color color, float thickness, bool join = false)
        {
            Image img = UiKit.Block(parent, "Line", color);
            RectTransform rt = img.rectTransform;
            Vector2 d = to - from;
            UiKit.Place(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), (from + to) * 0.5f,
                        new Vector2(d.magnitude + (thickness > 5.5f || join ? thickness * 0.5f + (thickness > 5.5f ? thickness * 0.5f : 0f) : 0f), thickness));
            rt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            img.raycastTarget = false;
            return img;
        }

        public void Refresh()
        {
            GameState gs = GameState.Instance;
            if (gs == null) return;
            foreach (var (img, parent, child) in links)
            {
                // Links from a branch base have no parent node and count as bought.
                bool parentBought = parent == null || gs.Has(parent.Id);
                bool childBought = gs.Has(child.Id);
                bool blocked = UpgradeTree.State(child, gs.Has) == (int)NodeStatus.Unavailable;
                img.color = childBought && parentBought ? UiTheme.Cyan
                          : blocked ? new Color(0.20f, 0.14f, 0.14f, 1f)
                          : parentBought ? UiTheme.Ice
                          : new Color(0.12f, 0.22f, 0.3f, 1f);
            }
        }

        public Rect HubBoundsIn(RectTransform space)
        {
            if (content == null) return default;
            Vector2 c = space.InverseTransformPoint(content.TransformPoint(Center));
            // 85 leaves a 23-unit margin around the hub radius of 62.
            return Rect.MinMaxRect(c.x - 85, c.y - 85, c.x + 85, c.y + 85); // just larger than the hub (radius 62)
        }

        public TreeNodeView First => Nodes.Count > 0 ? Nodes[0] : null;
    }
}

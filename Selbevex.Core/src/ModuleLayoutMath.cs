using System.Numerics;

namespace Selbevex.Core;

public static class ModuleLayoutMath
{
    public const float DefaultNodeWidth = 186f;
    public const float DefaultNodeHeight = 130f;
    public const float DefaultColumnGap = 56f;
    public const float DefaultRowGap = 20f;
    /// <summary>
    /// NodeHeight adds these three: NodeHeight(0) and NodeHeight(1) are both 20 + 22 + 4 = 46, and
    /// NodeHeight(3) is 20 + 66 + 4 = 90.
    /// </summary>
    public const float NodeTitleHeight = 20f;
    public const float NodeRowHeight = 22f;
    public const float NodeBottomPadding = 4f;

    /// <summary>
    /// Conservative default for estimating a module's rectangle before a
    /// renderer has measured it. Titles can outgrow a 186px slot.
    /// </summary>
    public const float EstimatedNodeWidth = 260f;

    /// <summary>
    /// Sweeps alternate direction starting left to right, so an even count ends on a right-to-left
    /// sweep.
    /// </summary>
    private const int OrderingSweeps = 4;
    /// <summary>
    /// Also alternates direction; twelve sweeps end on a right-to-left sweep.
    /// </summary>
    private const int StraightenSweeps = 12;

    /// <summary>
    /// Height of a node whose larger port column has the given number of
    /// rows.
    /// </summary>
    public static float NodeHeight(int rows)
        => NodeTitleHeight + System.Math.Max(1, rows) * NodeRowHeight + NodeBottomPadding;

    /// <summary>
    /// First spot at or below the preferred point that does not overlap
    /// anything in <paramref name="occupied"/>, keeping <paramref name="gap"/>
    /// clear around it. Starts at the preferred point; when it overlaps, jumps
    /// to the bottom edge of the lowest rectangle in the way.
    /// </summary>
    public static Vector2 FindFreeSpot(
        IReadOnlyList<(Vector2 Origin, Vector2 Size)> occupied,
        Vector2 preferred,
        Vector2 size,
        float gap = 20f)
    {
        var candidate = preferred;
        // Null occupancy means there is nothing to avoid, so the preferred point comes back
        // unchanged.
        if (occupied == null) return candidate;

        // Each pass moves the candidate below every rectangle it hit, and those never block again
        // because the candidate only moves down. So Count + 1 passes are enough to reach a pass
        // with no overlap.
        for (int guard = 0; guard <= occupied.Count; guard++)
        {
            float jumpY = float.NaN;
            foreach (var (o, s) in occupied)
            {
                // The gap counts on both sides. Rectangles closer than gap overlap, and exactly
                // gap apart is free.
                bool overlapsX = candidate.X < o.X + s.X + gap &&
                                 o.X < candidate.X + size.X + gap;
                bool overlapsY = candidate.Y < o.Y + s.Y + gap &&
                                 o.Y < candidate.Y + size.Y + gap;
                if (overlapsX && overlapsY)
                {
                    // With a blocker at Y 100, height 130 and gap 20, the candidate drops to 250.
                    // X never changes.
                    float below = o.Y + s.Y + gap;
                    jumpY = float.IsNaN(jumpY) ? below : System.Math.Max(jumpY, below);
                }
            }
            if (float.IsNaN(jumpY)) return candidate;
            candidate = new Vector2(candidate.X, jumpY);
        }
        return candidate;
    }

    /// <summary>
    /// Every pair of nodes whose rectangles overlap, as index pairs (i &lt; j).
    /// Touching edges are allowed.
    /// </summary>
    public static List<(int, int)> Overlaps(
        IReadOnlyList<(Vector2 Origin, Vector2 Size)> nodes)
    {
        var result = new List<(int, int)>();
        for (int i = 0; i < nodes.Count; i++)
            for (int j = i + 1; j < nodes.Count; j++)
            {
                var (oi, si) = nodes[i];
                var (oj, sj) = nodes[j];
                // Comparisons are strict, so rectangles that only share an edge, such as tops 0
                // and 130 for 130-high nodes, are not reported.
                if (oi.X < oj.X + sj.X && oj.X < oi.X + si.X &&
                    oi.Y < oj.Y + sj.Y && oj.Y < oi.Y + si.Y)
                    result.Add((i, j));
            }
        return result;
    }

    /// <summary>
    /// Places the modules of a component tree in columns, left to right along
    /// the wires, and centres the result on the canvas.
    ///
    /// <list type="number">
    /// <item>
    ///   Columns come from the wire graph, as chosen by <paramref name="method"/>;
    ///   each column is as wide as its widest node.
    /// </item>
    /// <item>
    ///   Rows within a column follow the median of the ports they connect,
    ///   with port heights as offsets. Left-to-right then right-to-left sweeps.
    /// </item>
    /// <item>
    ///   Node tops are then moved so wires run as straight as possible while
    ///   the nodes of a column keep their order and do not overlap.
    /// </item>
    /// </list>
    ///
    /// Returns each module's top-left corner.
    /// </summary>
    /// <param name="components">Modules to place.</param>
    /// <param name="wires">Connections between them.</param>
    /// <param name="nodeWidth">Node rectangle width; positions are top-left.</param>
    /// <param name="nodeHeight">Node rectangle height; positions are top-left.</param>
    /// <param name="columnGap">Horizontal gap between columns.</param>
    /// <param name="rowGap">Vertical gap between nodes within a column.</param>
    /// <param name="canvasWidth">Width of the area the components should sit in.</param>
    /// <param name="canvasHeight">Height of the area the components should sit in.</param>
    /// <param name="originX">Left edge of the area (0 = absolute).</param>
    /// <param name="originY">Top edge of the area (0 = absolute).</param>
    /// <param name="method">How columns are assigned.</param>
    /// <param name="portOffsetY">
    /// Signature: (ModuleId, PortName, IsOutput) => yOffset.
    /// Port's vertical offset from the node's own top-left corner; <c>NaN</c>
    /// or a negative value means the port is absent and the node's middle is
    /// used. Lets a caller report where *its* ports were drawn, so the row order
    /// and the vertical alignment of a column follow those choices rather than
    /// this file's. Output and input positions are not always the same height.
    /// </param>
    /// <param name="sizes">
    /// Measured rectangle per node, when a renderer reports it. Nodes missing
    /// from the map, or with a non-positive dimension, use the fixed size.
    /// </param>
    public static Dictionary<Guid, Vector2> ComputeLayout(
        IReadOnlyList<ModuleInstance> components,
        IReadOnlyList<Wire> wires,
        float canvasWidth,
        float canvasHeight,
        float originX = 0f,
        float originY = 0f,
        float nodeWidth = DefaultNodeWidth,
        float nodeHeight = DefaultNodeHeight,
        float columnGap = DefaultColumnGap,
        float rowGap = DefaultRowGap,
        IReadOnlyDictionary<Guid, Vector2>? sizes = null,
        CleanUpMethod method = CleanUpMethod.Balanced,
        Func<Guid, string, bool, float>? portOffsetY = null)
    {
        var result = new Dictionary<Guid, Vector2>();
        // Null or empty input gives an empty map.
        if (components == null || components.Count == 0) return result;

        var size = new System.Func<Guid, Vector2>(id =>
        {
            // A measured size is used only when both dimensions are positive, so a zero report
            // cannot collapse a node.
            if (sizes != null && sizes.TryGetValue(id, out var v) &&
                v.X > 0 && v.Y > 0) return v;
            return new Vector2(nodeWidth, nodeHeight);
        });
        var offset = new System.Func<Guid, string, bool, float>((id, port, output) =>
        {
            float half = size(id).Y / 2f;
            if (portOffsetY == null) return half;
            // A null port name is passed to the callback as an empty string.
            float o = portOffsetY(id, port ?? "", output);
            // A NaN or negative offset falls back to the middle, for example 65 for a 130-high
            // node.
            return float.IsNaN(o) || o < 0 ? half : o;
        });
        // Fraction of its own height a port sits at, used to order the rows
        // of each column.
        var fraction = new System.Func<Guid, string, bool, float>(
            (id, port, output) => offset(id, port, output) / size(id).Y);

        // Null wires count as none. The graph drops duplicate ids and wires whose ends are not in
        // the list.
        var g = new LayoutGraph(components, wires ?? Array.Empty<Wire>());
        var column = AssignColumns(g, method);

        // -- Column slots: each column is as wide as its own widest node --
        var byColumn = new SortedDictionary<int, List<Guid>>();
        // Iterating g.Ids makes each column's starting order the input order, which later sorts
        // use to break ties.
        foreach (var id in g.Ids)
        {
            int col = column[id];
            if (!byColumn.TryGetValue(col, out var list)) byColumn[col] = list = new List<Guid>();
            list.Add(id);
        }
        // Columns are kept in ascending index order. An index with no node gets no column, so the
        // list holds no empty entries.
        var columns = new List<List<Guid>>(byColumn.Values);
        // Rows are ordered before widths and tops are computed, because Straighten stacks each
        // column in list order.
        OrderColumns(columns, g, fraction);

        float cursor = 0;
        var columnStart = new float[columns.Count];
        var columnWidth = new float[columns.Count];
        for (int k = 0; k < columns.Count; k++)
        {
            float w = 0;
            foreach (var id in columns[k]) w = System.Math.Max(w, size(id).X);
            columnWidth[k] = w;
            columnStart[k] = cursor;
            // Widths 186 and 260 with gap 56 give starts 0 and 242 and a totalWidth of 502.
            cursor += w + columnGap;
        }
        float totalWidth = cursor - (columns.Count > 0 ? columnGap : 0);
        // The layout is centred when it fits. When it is wider than the canvas it starts at
        // originX instead of spilling left of it.
        float startX = System.Math.Max(originX, originX + (canvasWidth - totalWidth) / 2f);

        // -- Vertical pass: straighten the wires, column by column --
        var top = Straighten(columns, g, size, offset, rowGap);

        float minTop = float.MaxValue, maxBottom = float.MinValue;
        foreach (var col in columns)
            foreach (var id in col)
            {
                minTop = System.Math.Min(minTop, top[id]);
                maxBottom = System.Math.Max(maxBottom, top[id] + size(id).Y);
            }
        float spanH = maxBottom - minTop;
        // Same clamp vertically: a span taller than the canvas starts at originY.
        float startY = System.Math.Max(originY, originY + (canvasHeight - spanH) / 2f);

        for (int k = 0; k < columns.Count; k++)
            foreach (var id in columns[k])
            {
                float h = size(id).X;
                // Each node is centred in its column slot, so a 186-wide node in a 260 column is
                // inset by 37.
                float x = startX + columnStart[k] + (columnWidth[k] - h) / 2f;
                // Tops are rebased so the highest node sits at startY, then rounded to whole
                // pixels. X is not rounded.
                result[id] = new Vector2(x, (float)System.Math.Round(startY + (top[id] - minTop)));
            }

        return result;
    }

    /// <summary>Column index of each module.</summary>
    public static Dictionary<Guid, int> AssignColumns(
        IReadOnlyList<ModuleInstance> components,
        IReadOnlyList<Wire> wires,
        CleanUpMethod method = CleanUpMethod.Balanced)
        => AssignColumns(new LayoutGraph(
            components ?? Array.Empty<ModuleInstance>(),
            wires ?? Array.Empty<Wire>()), method);

    /// <summary>
    /// Ports are never null here, because null port ids become empty strings when edges are built.
    /// </summary>
    private readonly record struct Edge(Guid From, string FromPort, Guid To, string ToPort);

    private sealed class LayoutGraph
    {
        public readonly List<Guid> Ids = new();
        public readonly List<Edge> Edges = new();
        public readonly Dictionary<Guid, List<Edge>> Successors = new();
        public readonly Dictionary<Guid, List<Edge>> Predecessors = new();
        /// <summary>
        /// Nodes reached from an external input, either directly or through kept edges.
        /// </summary>
        public readonly HashSet<Guid> Anchored = new();

        public LayoutGraph(IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires)
        {
            // Duplicate ids are collapsed so each node appears once.
            var seen = new HashSet<Guid>();
            foreach (var c in components)
                if (seen.Add(c.Id))
                {
                    Ids.Add(c.Id);
                    Successors[c.Id] = new List<Edge>();
                    Predecessors[c.Id] = new List<Edge>();
                }

            var collapsed = new Dictionary<Guid, List<Edge>>();
            foreach (var id in Ids) collapsed[id] = new List<Edge>();

            var anchored = new List<Guid>();
            foreach (var w in wires)
            {
                if (w is null) continue;
                // Self-wires and wires with an unknown end are ignored. Parallel wires between the
                // same pair become separate edges.
                if (w.FromModuleId is Guid f && w.ToModuleId is Guid t &&
                    f != t && seen.Contains(f) && seen.Contains(t))
                {
                    collapsed[f].Add(new Edge(f, w.FromPortId ?? "", t, w.ToPortId ?? ""));
                }
                else if (w.FromModuleId is null && w.ToModuleId is Guid d && seen.Contains(d))
                {
                    // External input drives this node.
                    anchored.Add(d);
                }
            }

            // Cycles are broken by dropping the back-edges a depth-first
            // search finds.
            var state = new Dictionary<Guid, byte>(); // 0 new, 1 on stack, 2 done.
            foreach (var id in Ids) state[id] = 0;

            // Iterative DFS: recursion would put the stack limit at the mercy
            // of the input.
            var stack = new Stack<(Guid Id, int Next)>();
            // Roots are visited in input order, so which edge of a cycle gets cut depends on
            // component order.
            foreach (var root in Ids)
            {
                if (state[root] != 0) continue;
                state[root] = 1;
                stack.Push((root, 0));
                while (stack.Count > 0)
                {
                    var (v, next) = stack.Pop();
                    var out_ = collapsed[v];
                    if (next >= out_.Count)
                    {
                        state[v] = 2;
                        continue;
                    }
                    // The node is re-pushed with its next edge index before its child, so it
                    // resumes there once the child is done.
                    stack.Push((v, next + 1));
                    var e = out_[next];
                    switch (state[e.To])
                    {
                        case 1:
                            // Back-edge: cut it.
                            break;
                        // Edges to finished nodes are kept. Only an edge to a node still on the
                        // stack closes a cycle, so the kept edges form a DAG.
                        default:
                            Keep(e);
                            if (state[e.To] == 0)
                            {
                                state[e.To] = 1;
                                stack.Push((e.To, 0));
                            }
                            break;
                    }
                }
            }
            // Everything downstream of an externally driven node is anchored too.
            var anchoredQueue = new Queue<Guid>();
            // Anchoring spreads only along kept edges, so a cut back-edge anchors nothing.
            foreach (var a in anchored)
                if (Anchored.Add(a)) anchoredQueue.Enqueue(a);
            while (anchoredQueue.Count > 0)
                foreach (var e in Successors[anchoredQueue.Dequeue()])
                    if (Anchored.Add(e.To)) anchoredQueue.Enqueue(e.To);
        }

        private void Keep(Edge e)
        {
            Edges.Add(e);
            Successors[e.From].Add(e);
            Predecessors[e.To].Add(e);
        }

        /// <summary>Kahn order over the kept edges.</summary>
        public List<Guid> TopologicalOrder()
        {
            var indeg = new Dictionary<Guid, int>();
            // The kept edges are acyclic, so every node reaches indegree 0 and appears in the
            // order.
            foreach (var id in Ids) indeg[id] = Predecessors[id].Count;
            var order = new List<Guid>(Ids.Count);
            var q = new Queue<Guid>();
            foreach (var id in Ids)
                if (indeg[id] == 0) q.Enqueue(id);
            while (q.Count > 0)
            {
                var v = q.Dequeue();
                order.Add(v);
                foreach (var e in Successors[v])
                    if (--indeg[e.To] == 0) q.Enqueue(e.To);
            }
            return order;
        }
    }

    /// <summary>
    /// Assigns each node a column from the kept edges.
    /// </summary>
    private static Dictionary<Guid, int> AssignColumns(LayoutGraph g, CleanUpMethod method)
    {
        var column = new Dictionary<Guid, int>();
        if (g.Ids.Count == 0) return column;

        // This is the longest-path depth over all kept edges. With A→B→C and A→C, C is at 2.
        var longest = LongestPath(g, _ => true);
        var order = g.TopologicalOrder();

        switch (method)
        {
            case CleanUpMethod.Forwards:
                // Longest-path depth from the sources.
                foreach (var id in g.Ids) column[id] = longest[id];
                break;

            case CleanUpMethod.Backwards:
                // Walk back from the sinks: each node sits one column left of
                // its earliest consumer, sinks go to the last column and
                // unconnected nodes to the first.
                int maxLongest = 0;
                foreach (var v in longest.Values) maxLongest = System.Math.Max(maxLongest, v);
                // Reverse topological order means every consumer already has a column when
                // EarliestConsumer reads it.
                for (int i = order.Count - 1; i >= 0; i--)
                {
                    var v = order[i];
                    // With A→B, A→C and B→C, and maxLongest at 2: C goes to 2, B to 1, and A to
                    // min(1, 2) − 1 = 0.
                    column[v] = g.Successors[v].Count > 0
                        ? EarliestConsumer(g, column, v) - 1
                        : (g.Predecessors[v].Count > 0 ? maxLongest : 0);
                }
                break;

            default:
                // Anchored nodes take their depth along anchored edges; other
                // nodes sit just left of their earliest consumer, and sinks
                // keep their longest-path depth.
                var shortest = LongestPath(
                    g,
                    e => g.Anchored.Contains(e.From) && g.Anchored.Contains(e.To));

                for (int i = order.Count - 1; i >= 0; i--)
                {
                    var v = order[i];
                    if (g.Anchored.Contains(v))
                        column[v] = shortest[v];
                    else if (g.Successors[v].Count > 0)
                        column[v] = EarliestConsumer(g, column, v) - 1;
                    else
                        column[v] = longest[v];
                }
                break;
        }

        // Shift so the leftmost column is 0.
        int min = int.MaxValue;
        // Balanced can produce negative columns. An unanchored node feeding an anchored node at
        // depth 0 lands at −1, and this shift moves it back to 0.
        foreach (var c in column.Values) min = System.Math.Min(min, c);
        if (min != 0) foreach (var id in g.Ids) column[id] -= min;
        return column;
    }

    /// <summary>
    /// Callers only pass nodes that have successors, so the int.MaxValue start never comes back.
    /// </summary>
    private static int EarliestConsumer(LayoutGraph g, Dictionary<Guid, int> column, Guid v)
    {
        var min = int.MaxValue;
        foreach (var e in g.Successors[v]) min = System.Math.Min(min, column[e.To]);
        return min;
    }

    /// <summary>
    /// Kahn-style relaxation over only the edges that pass counts. Nodes without a counted incoming
    /// edge stay at 0.
    /// </summary>
    private static Dictionary<Guid, int> LongestPath(
        LayoutGraph g, System.Func<Edge, bool> counts)
    {
        var indeg = new Dictionary<Guid, int>();
        var dist = new Dictionary<Guid, int>();
        foreach (var id in g.Ids) { indeg[id] = 0; dist[id] = 0; }
        foreach (var e in g.Edges)
            if (counts(e)) indeg[e.To]++;

        var q = new Queue<Guid>();
        foreach (var id in g.Ids)
            if (indeg[id] == 0)
            {
                dist[id] = 0;
                q.Enqueue(id);
            }

        while (q.Count > 0)
        {
            var v = q.Dequeue();
            int d = dist[v] + 1;
            foreach (var e in g.Successors[v])
            {
                if (!counts(e)) continue;
                if (!dist.TryGetValue(e.To, out var cur) || d > cur) dist[e.To] = d;
                if (--indeg[e.To] == 0) q.Enqueue(e.To);
            }
        }

        foreach (var id in g.Ids) dist.TryAdd(id, 0);
        return dist;
    }

    /// <summary>
    /// Order each column's nodes by the ports they connect, left to right then
    /// right to left, by the median of their neighbours.
    ///
    /// The key is the neighbour's row *plus its port's height* as a fraction
    /// of the neighbour's own height, so neighbours whose ports sit higher on
    /// the same node still order the nodes they feed.
    /// </summary>
    private static void OrderColumns(
        List<List<Guid>> columns, LayoutGraph g,
        System.Func<Guid, string, bool, float> portFraction)
    {
        if (columns.Count == 0) return;
        var rowOf = new Dictionary<Guid, int>();

        void Reindex()
        {
            rowOf.Clear();
            foreach (var col in columns)
                for (int r = 0; r < col.Count; r++) rowOf[col[r]] = r;
        }
        Reindex();

        // The median of the neighbour rows each one's ports meet at.
        var scores = new List<float>();
        float Key(Guid id, int ownRow, bool forward)
        {
            // The port this column's node touches on its neighbour's edge: its
            // output's height if the neighbour is left of it, or its *in-*port's.
            scores.Clear();
            if (forward)
                foreach (var e in g.Predecessors[id])
                    scores.Add(rowOf[e.From] + Fraction(portFraction(e.From, e.FromPort, true)));
            else
                foreach (var e in g.Successors[id])
                    scores.Add(rowOf[e.To] + Fraction(portFraction(e.To, e.ToPort, false)));
            // A node with no neighbours on that side keeps its current row as its key, so it stays
            // close to where it was.
            if (scores.Count == 0) return ownRow;
            return Median(scores);
        }

        for (int pass = 0; pass < OrderingSweeps; pass++)
        {
            bool ltr = pass % 2 == 0;
            for (int k = 0; k < columns.Count; k++)
            {
                int col = ltr ? k : columns.Count - 1 - k;
                // The first column of a forward sweep and the last of a
                // backward one are left as they are.
                if (ltr && col == 0 || !ltr && col == columns.Count - 1) continue;

                var ranked = columns[col];
                var key = new Dictionary<Guid, float>(ranked.Count);
                var order = new Dictionary<Guid, int>(ranked.Count);
                for (int r = 0; r < ranked.Count; r++)
                {
                    // All keys are computed before sorting. List.Sort is not stable, so the
                    // previous row breaks ties and equal keys keep their order.
                    key[ranked[r]] = Key(ranked[r], r, ltr);
                    order[ranked[r]] = r;
                }
                ranked.Sort((a, b) =>
                {
                    int c = key[a].CompareTo(key[b]);
                    return c != 0 ? c : order[a].CompareTo(order[b]);
                });
            }
            // rowOf is refreshed only after a whole sweep, so within a sweep neighbour rows come
            // from the sweep's start.
            Reindex();
        }
    }

    /// <summary>
    /// Clamping below 1 keeps a score inside its node's row: row 2 scores at most 2.999, never 3.
    /// NaN counts as the middle.
    /// </summary>
    private static float Fraction(float f) =>
        (float.IsNaN(f)) ? 0.5f : System.Math.Clamp(f, 0f, 0.999f);
    private static float Median(List<float> values)
    {
        // The list is sorted in place. Callers never pass an empty list. An even count averages
        // the middle two, so {1, 2, 4, 9} gives 3.
        values.Sort();
        int n = values.Count;
        return n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2f;
    }

    /// <summary>
    /// Vertical pass within each column, sweeping left to right and back.
    ///
    /// Each node's desired top is the median of the tops that would make each
    /// of its wires horizontal, weighted by how many wires it has; a node
    /// without wires keeps its top with a small weight. <see cref="PlaceInOrder"/>
    /// then finds the closest tops that keep the column's order and gaps.
    /// </summary>
    private static Dictionary<Guid, float> Straighten(
        List<List<Guid>> columns, LayoutGraph g,
        System.Func<Guid, Vector2> sizeOf,
        System.Func<Guid, string, bool, float> offset,
        float rowGap)
    {
        var top = new Dictionary<Guid, float>();

        // Seed: each column stacked at its own height, centred against the tallest.
        float tallest = 0;
        var seed = new float[columns.Count];
        for (int k = 0; k < columns.Count; k++)
        {
            float h = 0;
            foreach (var id in columns[k]) h += sizeOf(id).Y + rowGap;
            // An empty column gets height 0 rather than −rowGap.
            h -= columns[k].Count > 0 ? rowGap : 0;
            seed[k] = h;
            tallest = System.Math.Max(tallest, h);
        }
        for (int k = 0; k < columns.Count; k++)
        {
            // Columns with total heights 300 and 140 seed at tops 0 and 80.
            float y = (tallest - seed[k]) / 2f;
            foreach (var id in columns[k])
            {
                top[id] = y;
                y += sizeOf(id).Y + rowGap;
            }
        }

        // Reused across every node of the whole pass.
        var edgeDeltas = new List<float>();

        const float SelfWeight = 0.05f; // a node without wires barely resists a push.

        // Tops written for one column are read by the next column within the same sweep.
        for (int iter = 0; iter < StraightenSweeps; iter++)
        {
            bool ltr = iter % 2 == 0;
            for (int k = 0; k < columns.Count; k++)
            {
                var col = columns[ltr ? k : columns.Count - 1 - k];
                int n = col.Count;

                var desired = new float[n];
                var weight = new float[n];
                var heights = new float[n];

                for (int i = 0; i < n; i++)
                {
                    var id = col[i];
                    heights[i] = sizeOf(id).Y;
                    edgeDeltas.Clear();

                    foreach (var e in g.Predecessors[id])
                        edgeDeltas.Add(top[e.From] +
                                       offset(e.From, e.FromPort, true) -
                                       offset(id, e.ToPort, false));
                    foreach (var e in g.Successors[id])
                        edgeDeltas.Add(top[e.To] +
                                       offset(e.To, e.ToPort, false) -
                                       offset(id, e.FromPort, true));

                    if (edgeDeltas.Count == 0)
                    {
                        desired[i] = top[id];
                        // A node without wires barely resists being pushed.
                        weight[i] = SelfWeight;
                    }
                    else
                    {
                        desired[i] = Median(edgeDeltas);
                        // The weight is the wire count, so a node with more wires moves less when
                        // blocks merge.
                        weight[i] = edgeDeltas.Count;
                    }
                }

                float[] placed = PlaceInOrder(desired, weight, heights, rowGap);
                for (int i = 0; i < n; i++) top[col[i]] = placed[i];
            }
        }

        return top;
    }

    /// <summary>
    /// Closest tops to <paramref name="desired"/> that keep the column's order
    /// and leave <paramref name="gap"/> between neighbours: a weighted isotonic
    /// fit (pool adjacent violators) of each node's desired top minus its
    /// stacked offset. Blocks that would cross are merged at their weighted mean.
    /// </summary>
    private static float[] PlaceInOrder(
        float[] desired, float[] weight, float[] heights, float gap)
    {
        int n = desired.Length;
        var shift = new float[n];
        float cursor = 0;
        // Offsets in a tight stack: heights 130 and 130 with a gap of 20 give 0 and 150.
        for (int i = 0; i < n; i++)
        {
            shift[i] = cursor;
            cursor += heights[i] + gap;
        }

        var d = new List<double>(n);
        var w = new List<double>(n);
        var count = new List<int>(n);
        for (int i = 0; i < n; i++)
        {
            // A floor keeps a degenerate weight from dividing by zero.
            double wi = System.Math.Max(1e-6, (double)weight[i]);

            // Subtracting the stack offset turns "keep order and gaps" into "values must not
            // decrease", which pooling adjacent violators solves.
            d.Add((double)(desired[i] - shift[i]));
            w.Add(wi);
            count.Add(1);

            // Merge into the block above while the order is violated.
            while (d.Count > 1 && d[d.Count - 2] > d[d.Count - 1])
            {
                int a = d.Count - 2, b = d.Count - 1;
                double total = w[a] + w[b];
                // Values 100 (weight 1) and 40 (weight 2) merge at (100 + 80) / 3 = 60.
                d[a] = (d[a] * w[a] + d[b] * w[b]) / total;
                w[a] = total;
                count[a] += count[b];
                d.RemoveAt(b);
                w.RemoveAt(b);
                count.RemoveAt(b);
            }
        }

        // Expand the blocks back out, node by node, at their stacked offsets.
        var placed = new float[n];
        int order = 0;
        // An empty column yields an empty array.
        for (int b = 0; b < d.Count; b++)
            for (int j = 0; j < count[b]; j++)
            {
                // Nodes in one block share its value plus their own offset, so within a block they
                // sit exactly gap apart.
                placed[order] = (float)d[b] + shift[order];
                order++;
            }
        return placed;
    }
}

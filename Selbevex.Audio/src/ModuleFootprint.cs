/*
 * Sizes modules on an editor canvas and positions them so they do not overlap. Of derives each
 * module's size from its port counts. Occupied collects those sizes into rectangles, which
 * PlaceClear uses to move one added component to a free spot. LayOut repositions every component
 * of a definition through ModuleLayoutMath. LayOut and PlaceClear change the components by writing
 * EditorX and EditorY on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Selbevex.Audio
{
    /// <summary>
    /// Where a module occupies space on the canvas, so modules never land on top
    /// of one another or of a component.
    /// </summary>
    public static class ModuleFootprint
    {
        /// <summary>The width, and the height its ports need.</summary>
        public static Vector2 Of(Selbevex.Core.ModuleInstance module,
                                  IReadOnlyList<Selbevex.Core.ModuleDefinition>? definitions = null)
        {
            // When no descriptor is found, both counts stay zero and the module still gets one row
            // below.
            var descriptor = ModuleRegistry.Find(module, definitions);
            int inputs  = 0;
            int outputs = 0;
            if (descriptor is not null)
                foreach (var port in descriptor.Ports)
                    if (port.Direction == PortDirection.Input) inputs++; else outputs++;

            // These three type ids get one extra row on top of their port rows.
            bool hasAsset = string.Equals(module.ModuleTypeId, "content.item",     StringComparison.Ordinal)
                         || string.Equals(module.ModuleTypeId, "content.embedded", StringComparison.Ordinal)
                         || string.Equals(module.ModuleTypeId, "script.lua",        StringComparison.Ordinal);

            // For example, 2 inputs, 3 outputs and "content.item" give max(1, 3) + 1 = 4 rows,
            // while an unknown non-asset module gives 1 row; the width is fixed at 260.
            int rows = Math.Max(1, Math.Max(inputs, outputs)) + (hasAsset ? 1 : 0);
            return new Vector2(260f, Selbevex.Core.ModuleLayoutMath.NodeHeight(rows));
        }

        /// <summary>
        /// Every component's rectangle — the things a module placed must not land on.
        /// </summary>
        public static List<(Vector2 Pos, Vector2 Size)> Occupied(
            IEnumerable<Selbevex.Core.ModuleInstance> components,
            IReadOnlyList<Selbevex.Core.ModuleDefinition>? definitions = null,
            Selbevex.Core.ModuleInstance? except = null)
        {
            var result = new List<(Vector2 Pos, Vector2 Size)>();
            foreach (var c in components)
            {
                // Skipping the except instance by reference keeps a module from counting its own
                // rectangle as an obstacle.
                if (ReferenceEquals(c, except)) continue;
                result.Add((new Vector2(c.EditorX, c.EditorY), Of(c, definitions)));
            }
            return result;
        }

        /// <summary>
        /// Set every component's position to where it goes, as computed by
        /// <see cref="Selbevex.Core.ModuleLayoutMath"/> from the components, their
        /// wires, their sizes and the row of each port.
        /// </summary>
        public static void LayOut(Selbevex.Core.ModuleDefinition definition,
                                   Selbevex.Core.CleanUpMethod method = Selbevex.Core.CleanUpMethod.Hierarchical,
                                   float originX = 120f, float originY = 40f)
        {
            // Sizes and descriptors here are looked up without a definitions list, unlike in Of's
            // other callers.
            var sizes = new Dictionary<Guid, Vector2>(definition.Components.Count);
            var descriptors = new Dictionary<Guid, ModuleDescriptor?>(definition.Components.Count);
            foreach (var c in definition.Components)
            {
                sizes[c.Id]       = Of(c);
                descriptors[c.Id] = ModuleRegistry.Find(c);
            }

            // The layout returns positions keyed by component id, and the delegate supplies each
            // port's vertical offset.
            var positions = Selbevex.Core.ModuleLayoutMath.ComputeLayout(
                definition.Components, definition.Wires,
                canvasWidth: 0f, canvasHeight: 0f, originX: originX, originY: originY,
                columnGap: 260f, rowGap: 130f,
                sizes: sizes,
                method: method,
                portOffsetY: delegate (Guid id, string portId, bool isOutput)
                {
                    // NaN tells the layout that the offset is unknown, either for a component with
                    // no descriptor or for a port that is not found.
                    if (!descriptors.TryGetValue(id, out var d) || d is null) return float.NaN;
                    int row = 0;
                    foreach (var port in d.Ports)
                    {
                        // Rows are counted separately for inputs and outputs, in descriptor order,
                        // so a port's row is its index among ports of the same direction.
                        if ((port.Direction == PortDirection.Output) != isOutput) continue;
                        if (string.Equals(port.Id, portId, StringComparison.Ordinal))
                            return 20f + row * 22f + 11f;
                        row++;
                    }
                    return float.NaN;
                });

            // Components that have no computed position keep their existing coordinates.
            foreach (var c in definition.Components)
                if (positions.TryGetValue(c.Id, out var p)) { c.EditorX = p.X; c.EditorY = p.Y; }
        }

        /// <summary>Lay a newly added component out clear of what is already there.</summary>
        public static void PlaceClear(Selbevex.Core.ModuleInstance added,
                                       IEnumerable<Selbevex.Core.ModuleInstance> components,
                                       IReadOnlyList<Selbevex.Core.ModuleDefinition>? definitions = null)
        {
            // The search starts from the component's current position and leaves a 20-unit gap
            // from the other rectangles.
            var spot = Selbevex.Core.ModuleLayoutMath.FindFreeSpot(
                Occupied(components, definitions, except: added),
                new Vector2(added.EditorX, added.EditorY),
                Of(added, definitions),
                gap: 20f);

            added.EditorX = spot.X;
            added.EditorY = spot.Y;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Persists and validates the node-authored wavetable recipe.</summary>
/// <remarks>
/// The recipe travels in the module's scalar floats (the binary exchange
/// carries only scalar parameters): a presence flag, a character count, and one
/// float per character of the family and name text. The wavetable index stays the single
/// audio-thread contract: designed recipes are numbered
/// [<see cref="DesignedSlotBase"/>, <see cref="DesignedSlotBase"/> +
/// <see cref="MaxDesigns"/>) by first registration, and a slot is never renumbered.
/// </remarks>
public static class WavetableDesign
{
    private const string PresentParam = "wtDesign";
    private const string FamilyLengthParam = "wtDesignFamLen";
    private const string NameLengthParam = "wtDesignNameLen";
    private const string ParamCountParam = "wtDesignParams";

    /// <summary>Longest accepted family or name text, so the persisted parameter set stays bounded.</summary>
    public const int MaxTextLength = 48;

    /// <summary>Most recipe parameters carried; longer argument lists are clipped.</summary>
    public const int MaxParameters = 32;

    /// <summary>First wavetable index of the authored-design range.</summary>
    public const int DesignedSlotBase = 1_048_576;

    /// <summary>Most distinct recipes that can be numbered.</summary>
    public const int MaxDesigns = 32;

    private static string FamilyCharParam(int index) => "wtDesignFam" + index.ToString();

    private static string NameCharParam(int index) => "wtDesignName" + index.ToString();

    private static string ValueParam(int index) => "wtDesignP" + index.ToString();

    /// <summary>The persisted recipe, or null when none is authored or the family text is empty.</summary>
    public static WavetableRecipe? Read(ModuleInstance? component)
    {
        if (component is null || component.Params.GetValueOrDefault(PresentParam, 0.0f) < 0.5f)
        {
            return null;
        }

        string familyId = ReadText(component, FamilyLengthParam, FamilyCharParam);
        if (familyId.Length == 0)
        {
            return null;
        }

        string name = ReadText(component, NameLengthParam, NameCharParam);
        // Rounding and clamping guard against hand-edited or drifted floats; a stored 2.6 reads as
        // 3 values, and a negative count reads as none.
        int count = Math.Clamp((int)MathF.Round(component.Params.GetValueOrDefault(ParamCountParam, 0.0f)), 0, MaxParameters);
        float[] parameters = new float[count];
        for (int i = 0; i < count; i++)
        {
            parameters[i] = component.Params.GetValueOrDefault(ValueParam(i), 0.0f);
        }

        // An empty name falls back to the family text, so a recipe always has a display name.
        return new WavetableRecipe(name.Length == 0 ? familyId : name, familyId, parameters);
    }

    /// <summary>Whether a WaveViz node has designed content to play.</summary>
    public static bool Has(ModuleInstance? component)
        => component is not null && component.Params.GetValueOrDefault(PresentParam, 0.0f) >= 0.5f;

    /// <summary>Writes a recipe into the node, or clears it when the recipe is null or unknown.</summary>
    public static void Write(ModuleInstance? component, WavetableRecipe? recipe)
    {
        if (component is null)
        {
            return;
        }

        // Clearing first removes stale character and value entries when the new text or list is
        // shorter than the old one.
        Clear(component);

        // A null recipe or empty family leaves the node cleared, matching Read, which returns null
        // for an empty family.
        if (recipe is null || string.IsNullOrEmpty(recipe.Value.FamilyId))
        {
            return;
        }

        if (component.ImportedWavetable is not null)
        {
            // A recipe supersedes authored frames (both are the table override).
            component.Params["importedBypass"] = 1.0f;
        }

        WavetableRecipe value = recipe.Value;
        component.Params[PresentParam] = 1.0f;
        WriteText(component, FamilyLengthParam, FamilyCharParam, value.FamilyId);
        WriteText(component, NameLengthParam, NameCharParam, value.Name ?? "");

        float[] parameters = value.Parameters ?? Array.Empty<float>();
        int count = Math.Min(parameters.Length, MaxParameters);
        // The stored count is clipped to MaxParameters, so a 40-value list persists only its first
        // 32 values.
        component.Params[ParamCountParam] = count;
        for (int i = 0; i < count; i++)
        {
            component.Params[ValueParam(i)] = parameters[i];
        }
    }

    /// <summary>Removes every designed-wavetable parameter from a node.</summary>
    public static void Clear(ModuleInstance? component)
    {
        if (component is null)
        {
            return;
        }

        component.Params.Remove(PresentParam);
        component.Params.Remove(FamilyLengthParam);
        component.Params.Remove(NameLengthParam);
        component.Params.Remove(ParamCountParam);
        // Removal covers every possible index up to the limits, because the previously stored
        // lengths are not consulted.
        for (int i = 0; i < MaxTextLength; i++)
        {
            component.Params.Remove(FamilyCharParam(i));
            component.Params.Remove(NameCharParam(i));
        }

        for (int i = 0; i < MaxParameters; i++)
        {
            component.Params.Remove(ValueParam(i));
        }
    }

    /// <summary>Adds the stored recipe to a compile signature, so editing a design recompiles.</summary>
    public static void AddSignature(ref HashCode hash, ModuleInstance? component)
    {
        if (!Has(component))
        {
            return;
        }

        hash.Add(PresentParam);
        AddText(ref hash, component!, FamilyLengthParam, FamilyCharParam);
        AddText(ref hash, component!, NameLengthParam, NameCharParam);
        // Uses the same rounding and clamping as Read, so the signature changes exactly when the
        // readable recipe changes.
        int count = Math.Clamp((int)MathF.Round(component!.Params.GetValueOrDefault(ParamCountParam, 0.0f)), 0, MaxParameters);
        hash.Add(count);
        for (int i = 0; i < count; i++)
        {
            hash.Add(component.Params.GetValueOrDefault(ValueParam(i), 0.0f));
        }
    }

    private static void AddText(ref HashCode hash, ModuleInstance component, string lengthParam, Func<int, string> charParam)
    {
        int length = Math.Clamp((int)MathF.Round(component.Params.GetValueOrDefault(lengthParam, 0.0f)), 0, MaxTextLength);
        // Hashing the length as well keeps texts of different lengths from colliding when their
        // trailing entries are absent.
        hash.Add(length);
        for (int i = 0; i < length; i++)
        {
            hash.Add(component.Params.GetValueOrDefault(charParam(i), 0.0f));
        }
    }

    /// <summary>Decodes a desktop-authored text value. Character codes outside the valid range are skipped.</summary>
    private static string ReadText(ModuleInstance component, string lengthParam, Func<int, string> charParam)
    {
        int length = Math.Clamp((int)MathF.Round(component.Params.GetValueOrDefault(lengthParam, 0.0f)), 0, MaxTextLength);
        var text = new StringBuilder(length);
        for (int i = 0; i < length; i++)
        {
            int code = (int)MathF.Round(component.Params.GetValueOrDefault(charParam(i), 0.0f));
            // Missing entries read as zero and are skipped, so a gap shortens the text rather than
            // inserting a NUL.
            if (code is > 0 and <= 0xFFFF)
            {
                text.Append((char)code);
            }
        }

        return text.ToString();
    }

    private static void WriteText(ModuleInstance component, string lengthParam, Func<int, string> charParam, string text)
    {
        int length = Math.Min(text.Length, MaxTextLength);
        component.Params[lengthParam] = length;
        for (int i = 0; i < length; i++)
        {
            // Each UTF-16 code unit is stored as its numeric value; ReadText rounds it back and
            // drops codes of zero or above 0xFFFF.
            component.Params[charParam(i)] = text[i];
        }
    }

    // ------------------------------------------------------------------ runtime slots

    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> SlotByKey = new(StringComparer.Ordinal);

    /// <summary>Immutable table list, replaced whole under the gate. Readers take one snapshot per call, so a slot is never renumbered and a table never mutates underneath a reader.</summary>
    private static volatile WavetableBank.Table[] _tables = Array.Empty<WavetableBank.Table>();

    /// <summary>Designed wavetable index for a recipe, building its table on first use. Returns -1 when all <see cref="MaxDesigns"/> slots are taken.</summary>
    /// <remarks>The table is built outside the gate; the gate is taken again to publish it.</remarks>
    internal static int Register(WavetableRecipe recipe)
    {
        // The key is built before the gate so string work stays outside the lock; equal keys
        // always map to one slot.
        string key = ContentKey(recipe);
        lock (Gate)
        {
            if (SlotByKey.TryGetValue(key, out int existing))
            {
                return existing;
            }

            // Once all slots are taken, new recipes get -1 while recipes already registered still
            // resolve.
            if (SlotByKey.Count >= MaxDesigns)
            {
                return -1;
            }
        }

        // Building can be slow, so it runs unlocked; two threads may build the same recipe, and
        // only the first to publish keeps its table.
        WavetableBank.Table table = WavetableBank.Build(recipe);

        lock (Gate)
        {
            // Re-check after building: another thread may have published this key or filled the
            // last slot while the gate was released.
            if (SlotByKey.TryGetValue(key, out int existing))
            {
                return existing;
            }

            if (SlotByKey.Count >= MaxDesigns)
            {
                return -1;
            }

            // Copy-on-write: readers holding the old array keep a complete list, and existing
            // entries keep their positions, so slot = base + position never changes.
            WavetableBank.Table[] current = _tables;
            var grown = new WavetableBank.Table[current.Length + 1];
            Array.Copy(current, grown, current.Length);
            grown[current.Length] = table;
            int slot = DesignedSlotBase + current.Length;
            // Publish the array before the map entry, so any slot handed out already resolves in
            // Table.
            _tables = grown;
            SlotByKey[key] = slot;
            return slot;
        }
    }

    /// <summary>Table behind a designed slot, or null for any other index.</summary>
    internal static WavetableBank.Table? Table(int slot)
    {
        // One volatile read per call; indexing that snapshot cannot see a half-grown array.
        WavetableBank.Table[] tables = _tables;
        int index = slot - DesignedSlotBase;
        // Indices below the base (ordinary wavetables) and unpublished slots both yield null.
        return index < 0 || index >= tables.Length ? null : tables[index];
    }

    /// <summary>The recipe text plus every parameter's round-trip form: two spellings of one number must share a table.</summary>
    private static string ContentKey(WavetableRecipe recipe)
    {
        // The NUL separator keeps family "ab" + name "c" distinct from family "a" + name "bc".
        var key = new StringBuilder(recipe.FamilyId).Append('\0').Append(recipe.Name ?? "");
        foreach (float value in recipe.Parameters ?? Array.Empty<float>())
        {
            // "R" with invariant culture gives a culture-independent text form, so 0.5 is "0.5" in
            // every locale and equal values share a key.
            key.Append('|').Append(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }

        return key.ToString();
    }

    /// <summary>The frames an authored recipe synthesises — for the desktop editor's preview charts.</summary>
    public static float[][] PreviewFrames(WavetableRecipe recipe) => WavetableGenerator.Frames(recipe);
}

/*
 * Plain data classes for a legacy song, serialised with Newtonsoft.Json. A song holds channels,
 * and each channel maps int keys to blocks. Each block holds four slice models and five
 * automation-system slots. Each automation system holds four automation entries, and each entry
 * holds one trick system. Constructors and initialisers fill in the defaults, so a new block
 * already has a full tree of defaults beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Selbevex.Core;

namespace Selbevex.Legacy.Model;

public class LegacySongData
{
    public Guid UID { get; set; }
    public string Folder { get; set; }
    public DateTime LastModified { get; set; }
    public string Name { get; set; }
    public string Blurb { get; set; }
    public string Author { get; set; }
    public float Freq { get; set; }
    public int TopY { get; set; }
    public int BotY { get; set; }

    private int bpm;

    public int BPM 
    { 
        get => bpm; 
        // Clamped to 15..200, so 250 is stored as 200 and 0 as 15.
        set => bpm = Math.Min(200, Math.Max(15, value));
    }

    public bool FFT { get; set; }

    public bool Normalize { get; set; }

    public int SongLength { get; set; }

    public bool TimeStretch { get; set; }

    /// <summary>
    /// SongLength counts four-beat bars. For example, 30 bars at 120 BPM is 30 * 4 / 120 = 1
    /// minute.
    /// </summary>
    public TimeSpan SongLengthTimeSpan { get { return TimeSpan.FromMinutes(SongLength * 4f / BPM); } }

    public List<LegacyChannel> Channels { get; set; }

    public string FileName { get; set; }
    public string FileSystemPath { get; set; }

    public string PitchEngineName { get; set; } = "FFTStretch";

    public bool HasSyncToCloud { get; set; }

    public bool IsFolder { get; set; }

    /// <summary>
    /// This is a separate public field from Channels, and OrderedChannels reads only Channels, not
    /// this list.
    /// </summary>
    public List<LegacyChannel> OrderChannelsSetter = new List<LegacyChannel>();

    /// <summary>
    /// A null Channels gives an empty sequence. OrderBy is stable, so channels with the same
    /// Position keep their list order. The sort is redone on each enumeration, and JsonIgnore keeps
    /// the property out of the JSON.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<LegacyChannel> OrderedChannels => (Channels ?? new List<LegacyChannel>()).OrderBy(x => x.Position);
}

public class LegacyChannel
{
    private Guid id;
    public Guid Id
    {
        // The first read of an empty id creates and keeps a new Guid, so reading the getter can
        // change the object.
        get { return id == Guid.Empty ? id = Guid.NewGuid() : id; }
        set { id = value; }
    }

    public bool IsMaster;

    public int Position;

    public string Name { get; set; }

    public string ChannelFormat;

    private float mixer = 0.75f;
    public float Mixer 
    { 
        get { return mixer; }
        set { mixer = value; }
    }

    public string ReverbType { get; set; } = "Big Room";

    public int LeftEchoTicks { get; set; } = 3;

    public int RightEchoTicks { get; set; } = 3;

    public FilterKind RedFilter;

    public FilterKind BlueFilter;

    public bool IsMuted;

    public bool IsSolo;

    public float LeftPeak;

    public float RightPeak;

    public float LeftPeakDecay;

    public float RightPeakDecay;

    public Guid? SideChainSource { get; set; }

    /// <summary>
    /// A new channel starts with no blocks; keys need not be contiguous.
    /// </summary>
    public Dictionary<int, LegacyBlockData> Blocks = new Dictionary<int, LegacyBlockData>();

}

public class LegacyBlockData
{
    public Guid? Pack { get; set; }

    public Guid? Loop { get; set; }

    public Guid? BetterLoop { get; set; }

    /// <summary>
    /// -1 is the starting value, and the constructor sets it again.
    /// </summary>
    private int slice = -1;
    public int Slice
    {
        get { return slice; }
        set { slice = value; }
    }

    /// <summary>
    /// The initialiser runs before the constructor body, so all four slots exist by the time the
    /// loop fills them.
    /// </summary>
    public LegacySliceModel[] SliceModel { get; set; } = new LegacySliceModel[4];

    public LegacyAutomationSystem[] AutomationSystem = new LegacyAutomationSystem[5];

    /// <summary>
    /// BetterLoop is not set here, so it stays null. For example, after construction
    /// AutomationSystem[0] holds four entries of 0.75/0.75 and AutomationSystem[3] holds four of
    /// 0/0.
    /// </summary>
    public LegacyBlockData()
    {
        Pack = null;
        Loop = null;
        Slice = -1;

        // Five slots are allocated but only 0..3 are filled, so slot 4 stays null.
        AutomationSystem = new LegacyAutomationSystem[5];
        for (int i = 0; i < 4; i++)
        {
            AutomationSystem[i] = new LegacyAutomationSystem(i);

            SliceModel[i] = new LegacySliceModel();
            // This replaces the list that LegacySliceModel's initialiser already created with
            // another empty one.
            SliceModel[i].TriggerFx = new List<LegacyTriggerFxData>();
        }
    }
}

public class LegacySliceModel
{
    public List<LegacyTriggerFxData> TriggerFx { get; set; } = new List<LegacyTriggerFxData>();
}

/// <summary>
/// This is a struct, so a TriggerFx list hands out copies; a changed entry has to be written back
/// by index to stick.
/// </summary>
public struct LegacyTriggerFxData
{
    public int Id { get; set; }
    public int Param { get; set; }
}

public class LegacyAutomationSystem
{
    /// <summary>
    /// The array has four entries, one per automation lane; it can hold null.
    /// </summary>
    public LegacyAutomationData[] Automation = new LegacyAutomationData[4];

    /// <summary>
    /// This constructor leaves all four Automation entries null.
    /// </summary>
    public LegacyAutomationSystem()
    {

    }

    public LegacyAutomationSystem(int automationType)
    {
        // Types 1 and 2 both start at 1, type 0 at 0.75 and type 3 at 0. Any other type leaves all
        // four entries null.
        for (int i = 0; i < 4; i++)
        {
            if (automationType == 0) Automation[i] = new LegacyAutomationData(0.75f, 0.75f);
            if (automationType == 1) Automation[i] = new LegacyAutomationData(1f, 1f);
            if (automationType == 2) Automation[i] = new LegacyAutomationData(1f, 1f);
            if (automationType == 3) Automation[i] = new LegacyAutomationData(0f, 0f);
        }
    }
}

public class LegacyAutomationData
{
    public float Start { get; set; }
    
    public float End { get; set; }

    public float AmpStart { get; set; }

    public float AmpEnd { get; set; }

    public LegacyTrickSystem TrickSystem { get; set; } = new LegacyTrickSystem();

    /// <summary>
    /// TrickSystem comes from the property initialiser, so each entry gets its own trick system.
    /// </summary>
    public LegacyAutomationData() 
    {
        Start = 0.75f;
        End = 0.75f;
        AmpStart = 1;
        AmpEnd = 1;
    }

    /// <summary>
    /// AmpStart and AmpEnd are not set here, so they stay 0, unlike the parameterless constructor,
    /// which sets them to 1.
    /// </summary>
    public LegacyAutomationData(float start, float end)
    {
        Start = start;
        End = end;
    }
}

public class LegacyTrickSystem
{
    public short Type;
    public float Pos;
    public float Speed;
    /// <summary>
    /// A new trick system starts at position 0 with speed 4 and type 0.
    /// </summary>
    public LegacyTrickSystem()
    {
        Pos = 0;
        Speed = 4;
        Type = 0;
    }
}

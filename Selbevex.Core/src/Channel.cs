/*
 * Holds one channel's mixer settings, routing links and musical content as settable properties
 * with defaults, so a new instance is already a usable normal channel with its own id. Links to
 * other channels (parent, sidechain source, key source, send targets) are stored as Guids and
 * matched against other channels' Id values rather than held as references.
 */
namespace Selbevex.Core;

public sealed class Channel
{
	// The factory mixer volume; MixerVolume starts at it.
	public const float DefaultMixerVolume = 0.75f;

	/// <summary>
	/// Each new instance gets a fresh random Guid; other channels' ParentId and send
	/// TargetChannelId values match against it, so changing it detaches those links.
	/// </summary>
	public Guid Id { get; set; } = Guid.NewGuid();

	public string Name { get; set; } = "";

	public string SourceChannelType { get; set; } = "";

	public string CustomName { get; set; } = "";

	public float MixerVolume { get; set; } = DefaultMixerVolume;

	public int Position { get; set; }

	public bool IsMaster { get; set; }

	/// <summary>The parent channel, or null for a normal channel.</summary>
	public Guid? ParentId { get; set; }

	public bool IsCollapsed { get; set; }

	public float Pan { get; set; }

	public FilterKind RedFilter { get; set; }

	public FilterKind BlueFilter { get; set; }

	/// <summary>The channel this one's chain listens to (sidechain input). Null = off.</summary>
	public Guid? SideChainSourceId { get; set; }

	public Guid? KeySourceChannelId { get; set; }

	public string ReverbType { get; set; } = "Big Room";

	public int LeftEchoTicks { get; set; } = 3;

	public int RightEchoTicks { get; set; } = 3;

	public List<ChannelSend> Sends { get; set; } = new();

	public List<LoopClip> Clips { get; set; } = new();

	public List<PatternInstance> PatternInstances { get; set; } = new();

	public List<AutomationLane> AutomationLanes { get; set; } = new();

	public List<TfxLane> TfxLanes { get; set; } = new();

	public bool IsMuted { get; set; }

	public bool IsSolo { get; set; }

	public bool IsReturn { get; set; }

	/// <summary>
	/// True as soon as either Chain or Modules has an entry; Wires alone do not count, and a newly
	/// created channel returns false because both lists start empty.
	/// </summary>
	public bool IsModuleChannel() => Chain.Count > 0 || Modules.Count > 0;

	public List<ModuleInstance> Modules { get; set; } = new();

	public List<Wire> Wires { get; set; } = new();

	public List<ChainDevice> Chain { get; set; } = new();

	/// <summary>The pack chosen for this channel.</summary>
	public PackBinding? Pack { get; set; }

	public bool HoistsDescendantClips { get; set; }

	public List<PatternFolder> PatternFolders { get; set; } = new();

	public uint ColorArgb { get; set; }

	/// <summary>
	/// With System.Text.Json, the property is left out of the output while it holds the enum's
	/// default value, and reading JSON without it leaves that default in place.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
	public AutomationMode AutomationMode { get; set; }
}

namespace Selbevex.Core;

/// <summary>
/// One send out of a channel into a return channel: a level, tapped after the channel fader
/// or, with PreFader, before it.
/// </summary>
public sealed class ChannelSend
{
	/// <summary>
	/// In LevelText, 0.5 reads "-6.0 dB" and MaxLevel 2 reads "+6.0 dB".
	/// </summary>
	public const float DefaultLevel = 0.5f;

	public const float MaxLevel = 2f;

	public Guid Id { get; set; } = Guid.NewGuid();

	public Guid TargetChannelId { get; set; }

	public float Level { get; set; } = DefaultLevel;

	public bool PreFader { get; set; }
}

/// <summary>What sends mean to the music: legal targets, cycle checks, and send-level automation lanes.</summary>
public static class SendMath
{
	public const string LevelParamId = "send.level";

	public static AutomationLane CreateLevelLane(Guid sendId) => new()
	{
		ModuleInstanceId = sendId,
		ParamId = LevelParamId
	};

	public static bool IsLevelLane(AutomationLane? lane)
		=> lane is { ModuleInstanceId: not null }
			&& string.Equals(lane.ParamId, LevelParamId, StringComparison.Ordinal);

	/// <summary>The send-level lane on a source channel, or null when unauthored.</summary>
	public static AutomationLane? LevelLane(Channel channel, Guid sendId)
	{
		foreach (AutomationLane lane in channel.AutomationLanes)
		{
			if (IsLevelLane(lane) && lane.ModuleInstanceId == sendId)
			{
				return lane;
			}
		}
		return null;
	}

	/// <summary>The send and its source channel by id, or null when the id is unknown.</summary>
	public static (Channel Source, ChannelSend Send)? Find(Song song, Guid sendId)
	{
		// The first match in channel order, then send order, is returned.
		foreach (Channel channel in song.Channels)
		{
			foreach (ChannelSend send in channel.Sends)
			{
				if (send.Id == sendId)
				{
					return (channel, send);
				}
			}
		}
		return null;
	}

	/// <summary>A channel's label: the custom name, else the name, else "Channel".</summary>
	public static string NameOf(Channel channel)
		=> string.IsNullOrWhiteSpace(channel.CustomName) ? (string.IsNullOrWhiteSpace(channel.Name) ? "Channel" : channel.Name) : channel.CustomName;

	public static string LevelText(float level)
	{
		// This threshold avoids Log10(0), which is negative infinity. Any level at or below 1e-5
		// (-100 dB) shows as "-inf dB".
		if (level <= 0.00001f)
		{
			return "-inf dB";
		}
		double db = 20 * Math.Log10(level);
		// ToString supplies the minus sign, while the plus is added here, so unity gain reads
		// "+0.0 dB".
		return (db >= 0 ? "+" : "") + db.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB";
	}

	/// <summary>True when a send from <paramref name="sourceId"/> to <paramref name="targetId"/> is not allowed:
	/// the target is the source itself, unknown, the master, or the source already depends on the target.</summary>
	public static bool WouldCycle(Song song, Guid sourceId, Guid targetId)
	{
		// A channel may never send to itself.
		if (sourceId == targetId)
		{
			return true;
		}
		var byId = new Dictionary<Guid, Channel>();
		foreach (Channel channel in song.Channels)
		{
			// When channel ids repeat, the last channel wins.
			byId[channel.Id] = channel;
		}
		// The new send would make the target depend on the source. It therefore closes a loop
		// exactly when the source already depends on the target.
		return !byId.TryGetValue(targetId, out Channel? target) || target.IsMaster || DependsOn(song, byId, sourceId, targetId);
	}

	/// <summary>True when following music edges from <paramref name="channelId"/> reaches
	/// <paramref name="onId"/> (self included): key sources, sidechain sources, channels naming it as
	/// their parent, and channels sending into it.</summary>
	public static bool DependsOn(Song song, Guid channelId, Guid onId)
	{
		var byId = new Dictionary<Guid, Channel>();
		foreach (Channel channel in song.Channels)
		{
			byId[channel.Id] = channel;
		}
		return DependsOn(song, byId, channelId, onId);
	}

	/// <summary>
	/// Edges lead from a channel to what feeds it: its key source, its sidechain source, its
	/// children, and the channels sending into it.
	/// </summary>
	private static bool DependsOn(Song song, Dictionary<Guid, Channel> byId, Guid channelId, Guid onId)
	{
		var seen = new HashSet<Guid>();
		var stack = new Stack<Guid>();
		stack.Push(channelId);
		while (stack.Count > 0)
		{
			Guid current = stack.Pop();
			// This check runs before the seen check, so a start equal to onId returns true at
			// once.
			if (current == onId)
			{
				return true;
			}
			// Ids with no matching channel are dead ends, not errors.
			if (!seen.Add(current) || !byId.TryGetValue(current, out Channel? channel))
			{
				continue;
			}
			if (channel.KeySourceChannelId is Guid keySource)
			{
				stack.Push(keySource);
			}
			if (channel.SideChainSourceId is Guid sideChain)
			{
				stack.Push(sideChain);
			}
			// Whoever names the current channel as THEIR parent loops back through that edge.
			foreach (Channel other in song.Channels)
			{
				// The master is never followed as a child.
				if (other.ParentId == current && !other.IsMaster)
				{
					stack.Push(other.Id);
				}
				foreach (ChannelSend send in other.Sends)
				{
					if (send.TargetChannelId == current)
					{
						stack.Push(other.Id);
					}
				}
			}
		}
		return false;
	}

	/// <summary>The channels a send may legally target: returns, excluding the source itself, channels the
	/// source already sends to, and targets that would cycle back to the source.</summary>
	public static List<Channel> Targets(Song song, Channel source)
	{
		var targets = new List<Channel>();
		foreach (Channel channel in song.Channels)
		{
			// A return this source already sends to is left out, so this list never offers a
			// second send to the same return.
			if (channel.IsReturn && !channel.IsMaster && channel.Id != source.Id
				&& !source.Sends.Any(send => send.TargetChannelId == channel.Id)
				&& !WouldCycle(song, source.Id, channel.Id))
			{
				targets.Add(channel);
			}
		}
		return targets;
	}

	/// <summary>Every channel that sends into the target.</summary>
	public static List<(Channel Source, ChannelSend Send)> SendsTo(Song song, Guid targetId)
	{
		var found = new List<(Channel, ChannelSend)>();
		foreach (Channel channel in song.Channels)
		{
			foreach (ChannelSend send in channel.Sends)
			{
				if (send.TargetChannelId == targetId)
				{
					found.Add((channel, send));
				}
			}
		}
		return found;
	}
}

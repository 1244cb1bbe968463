using System.Text.Json;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// Dumb port of the JSON codec in <c>central/buddies.mjs</c>. No I/O, no clock: bytes in,
/// values out. The pulse body is camelCase and every field always present.
///
/// Parsing is lenient on purpose. A document that deserialises to nothing yields an empty
/// result, and rows without an id are skipped.
/// </summary>
public static class BuddyWire
{
	/// <summary>
	/// The place a studio window reports in a pulse.
	/// </summary>
	public const string StudioPlace = "studio";

	/// <summary>
	/// Case-insensitive matching lets the worker's camelCase names bind to these PascalCase
	/// properties; without it every field would come back default.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

	public static BuddyPulse ParsePulse( string json )
	{
		// A JSON "null" document deserialises to null and yields the empty pulse; malformed JSON
		// still throws JsonException.
		var row = JsonSerializer.Deserialize<PulseRow>( json, Options );
		if (row is null)
			return new BuddyPulse();

		return new BuddyPulse
		{
			Since = Utc( row.Since ),
			Buddies = (row.Buddies ?? [])
				.Where( b => !string.IsNullOrEmpty( b.Id ) )
				.Select( Map )
				.ToList(),
			Incoming = MapRequests( row.Incoming ),
			Outgoing = MapRequests( row.Outgoing ),
			Messages = (row.Messages ?? [])
				.Where( m => !string.IsNullOrEmpty( m.Id ) )
				.Select( Map )
				.ToList()
		};
	}

	/// <summary>
	/// Bare messages, in the order the worker sends them for a slice.
	/// </summary>
	public static IReadOnlyList<BuddyMessage> ParseMessages( string json )
	{
		// A top-level null array becomes an empty list rather than failing.
		var rows = JsonSerializer.Deserialize<List<MessageRow>>( json, Options ) ?? [];
		return rows.Where( m => !string.IsNullOrEmpty( m.Id ) ).Select( Map ).ToList();
	}

	public static BuddyMessage? ParseMessage( string json )
	{
		var row = JsonSerializer.Deserialize<MessageRow>( json, Options );
		// A message without an id is reported as null, the same as no message at all.
		return row is not null && !string.IsNullOrEmpty( row.Id ) ? Map( row ) : null;
	}

	public static string PulseBody( PulseRequest request )
	{
		// Anonymous type with lowercase member names, so the body is camelCase without naming
		// options; game is always written as null.
		var wire = new
		{
			since = request.Since is { } since ? (DateTime?) Utc( since ) : null,
			place = request.Place,
			detail = request.Detail,
			game = null as string,
			idle = request.Idle
		};
		return JsonSerializer.Serialize( wire );
	}

	// ---- Map ---------------------------------------------------------------------------

	private static Buddy Map( BuddyRow b )
	{
		// A missing where object reads as offline, since Online defaults to false.
		var where = b.Where ?? new WhereRow();

		// Idle, place, detail and last-seen are kept only for an online buddy; offline ones all
		// share the single Offline instance.
		var presence = where.Online
			? new BuddyPresence( true, where.Idle, where.Place ?? "", where.Detail, where.LastSeen is { } seen ? Utc( seen ) : null )
			: BuddyPresence.Offline;

		// A negative unread count from the server is clamped to zero.
		return new Buddy( b.Id, b.Name ?? "", b.Gamertag, presence, Math.Max( 0, b.Unread ) );
	}

	private static List<BuddyRequest> MapRequests( List<RequestRow>? rows )
		=> (rows ?? [])
			.Where( r => !string.IsNullOrEmpty( r.Id ) )
			.Select( r => new BuddyRequest( r.Id, r.Name ?? "", Utc( r.Created ) ) )
			.ToList();

	private static BuddyMessage Map( MessageRow m )
		=> new(
			m.Seq,
			m.Id,
			m.FromId ?? "",
			m.ToId ?? "",
			Utc( m.Sent ),
			m.Body,
			m.FileName,
			m.FileSize ?? 0,
			m.FileIsImage,
			m.ReadAt is { } read ? Utc( read ) : null
		);

	/// <summary>
	/// Unspecified kinds, which is how offset-less timestamps arrive, are taken as already UTC, not
	/// shifted; only Local values are converted.
	/// </summary>
	internal static DateTime Utc( DateTime value ) => value.Kind switch
	{
		DateTimeKind.Utc => value,
		DateTimeKind.Local => value.ToUniversalTime(),
		_ => DateTime.SpecifyKind( value, DateTimeKind.Utc )
	};

	// ---- wire rows ---------------------------------------------------------------------
	//
	// System.Text.Json needs something to deserialise INTO. All rows nullable so a document
	// missing a field degrades rather than throwing; the mapper supplies the defaults.

	private sealed class PulseRow
	{
		/// <summary>
		/// Not nullable, so a missing since becomes DateTime.MinValue rather than null.
		/// </summary>
		public DateTime Since { get; set; }
		public List<BuddyRow>? Buddies { get; set; }
		public List<RequestRow>? Incoming { get; set; }
		public List<RequestRow>? Outgoing { get; set; }
		public List<MessageRow>? Messages { get; set; }
	}

	private sealed class WhereRow
	{
		public bool Online { get; set; }
		public bool Idle { get; set; }
		public string? Place { get; set; }
		public string? Detail { get; set; }
		public DateTime? LastSeen { get; set; }
	}

	private sealed class BuddyRow
	{
		public string Id { get; set; } = "";
		public string? Name { get; set; }
		public string? Gamertag { get; set; }
		public WhereRow? Where { get; set; }
		public int Unread { get; set; }
	}

	private sealed class RequestRow
	{
		public string Id { get; set; } = "";
		public string? Name { get; set; }
		public DateTime Created { get; set; }
	}

	private sealed class MessageRow
	{
		public long Seq { get; set; }
		public string Id { get; set; } = "";
		public string? FromId { get; set; }
		public string? ToId { get; set; }
		public DateTime Sent { get; set; }
		public string? Body { get; set; }
		public string? FileName { get; set; }
		/// <summary>
		/// A missing size maps to 0 in the record.
		/// </summary>
		public int? FileSize { get; set; }
		public bool FileIsImage { get; set; }
		public DateTime? ReadAt { get; set; }
	}
}

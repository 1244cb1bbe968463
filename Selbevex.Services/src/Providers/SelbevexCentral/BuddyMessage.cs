namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// One private message.
/// </summary>
public sealed record BuddyMessage(
	long   Seq,
	string Id,
	string FromId,
	string ToId,
	DateTime Sent,
	string? Body,
	string? FileName,
	int    FileSize,
	bool   FileIsImage,
	DateTime? ReadAt
)
{
	/// <summary>The id on the other end of this message — the one that isn't ours.</summary>
	public string OtherThan( string me )
		=> !string.Equals( FromId, me, StringComparison.OrdinalIgnoreCase ) ? FromId : ToId;

	/// <summary>What a conversation list says about this message: the text, or the attachment.</summary>
	public string Text()
	{
		// Whitespace-only bodies count as empty, so an attachment then shows alone.
		var body = (Body ?? "").Trim();
		if (string.IsNullOrEmpty( FileName ))
			return body;

		var kind = FileIsImage ? "Sent a picture: " : "Sent a file: ";
		// Example: body "hi" with image a.png gives "hi (Sent a picture: a.png)"; no body gives
		// "Sent a picture: a.png".
		return body.Length == 0 ? kind + FileName : body + " (" + kind + FileName + ")";
	}
}

/*
 * Tags where a song came from; Edit equals Legacy.
 */
namespace Selbevex.Core;

public enum SongOrigin
{
    Unknown,
    Legacy,
    Native,
    Edit = Legacy,
}

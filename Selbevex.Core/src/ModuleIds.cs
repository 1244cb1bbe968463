using System.Numerics;

namespace Selbevex.Core;

/// <summary>
/// Deterministic module identifiers derived from structural coordinates.
///
/// Re-expanding the same definition must reproduce the same module ids. A
/// random id would orphan every nested component on each re-expansion.
///
/// Each id is derived from the device instance id and a key naming the slot,
/// custom port, wire or chain member.
/// </summary>
public static partial class ModuleIds
{
    public static Guid ForSlot(Guid deviceId, string slotKey)
    {
        ArgumentNullException.ThrowIfNull(slotKey);
        return Derive(deviceId, slotKey);
    }

    /// <summary>
    /// The "port:" and "wire:" prefixes keep port and wire keys apart even when both come from the
    /// same definition id.
    /// </summary>
    public static Guid ForCustomPort(Guid deviceId, Guid definitionPortId)
        => Derive(deviceId, "port:" + definitionPortId.ToString("N"));

    public static Guid ForWire(Guid deviceId, Guid definitionWireId)
        => Derive(deviceId, "wire:" + definitionWireId.ToString("N"));

    /// <summary>
    /// The index is appended after the slot path, so the same position under another path gives a
    /// different key.
    /// </summary>
    public static Guid ForChainMember(Guid deviceId, string chainSlotPath, int index)
        => Derive(deviceId, chainSlotPath + "/" + index);

    /// <summary>
    /// The same (id, key) pair always gives the same id: the first 16 bytes of SHA-256 over the
    /// id and the key, stamped as a version-5 style Guid.
    /// </summary>
    public static Guid Derive(Guid deviceId, string key)
    {
        Span<byte> input = stackalloc byte[16 + System.Text.Encoding.UTF8.GetByteCount(key)];
        deviceId.TryWriteBytes(input);
        System.Text.Encoding.UTF8.GetBytes(key, input[16..]);
        Span<byte> hash = stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(input, hash);
        hash[7] = (byte)((hash[7] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash[..16]);
    }
}

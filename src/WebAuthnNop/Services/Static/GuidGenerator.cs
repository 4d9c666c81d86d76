using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Buffers.Binary;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Services.Static;

/// <summary>
/// Generates GUIDs that are time-ordered, reducing B-tree page splits and fragmentation
/// in clustered indexes (PKs, FKs, unique indexes) compared to fully random GUIDs.
/// </summary>
/// <remarks>
/// The upper 48 bits of the timestamp occupy the last 6 bytes of the GUID, the section SQL Server compares first, so newly inserted
/// rows with <strong>client-generated</strong> IDs tend to append to the end of the index
/// leaf level instead of splitting it at a random position.
/// The remaining bits are CSPRNG-derived. Monotonicity within the same millisecond is not guaranteed.
/// </remarks>
public static class GuidGenerator
{
    public static Guid Generate()
    {
        Span<Guid> guid = stackalloc Guid[1];
        guid[0] = Guid.NewGuid();
        Span<byte> guidBytes = MemoryMarshal.AsBytes(guid);

        ulong utc = (ulong)(DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).Ticks;
        Span<byte> epochBytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(epochBytes, utc);

        //Older version of .NET doesn't have a Span version of Guid constructor, so Unsafe cast will be used instead
        Span<byte> guidSpan = stackalloc byte[16];

        guidSpan[0] = guidBytes[12];
        guidSpan[1] = guidBytes[13];
        guidSpan[2] = guidBytes[14];
        guidSpan[3] = guidBytes[15];
        guidSpan[4] = guidBytes[2];
        guidSpan[5] = guidBytes[3];
        guidSpan[6] = guidBytes[0];
        guidSpan[7] = guidBytes[1];

        guidSpan[8] = epochBytes[6];
        guidSpan[9] = epochBytes[7];
        guidSpan[10] = epochBytes[0];
        guidSpan[11] = epochBytes[1];
        //timestamp
        guidSpan[12] = epochBytes[2];
        guidSpan[13] = epochBytes[3];
        guidSpan[14] = epochBytes[4];
        guidSpan[15] = epochBytes[5];

        return Unsafe.As<byte, Guid>(ref guidSpan.GetPinnableReference());
    }
}

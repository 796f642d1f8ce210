namespace EvraNix.Booking;

public static class BookingConstants
{
    public static Guid StreamIdFromMailbox(string mailbox) => ToGuid(mailbox);

    private static Guid ToGuid(string value)
    {
        // No conflict resolution. Should be unique.
        // Generate a hash value: Concatenate the namespace ID and the encoded name, then compute a SHA-1 hash for the combined string.
        // Construct the UUID: Take the first 128 bits (16 bytes) of the SHA-1 hash value.
        // Set version and variant: Set the four most significant bits of the 7th byte (time_hi_and_version field) to 0101 (representing version 5). Set the two most significant bits of the 9th byte (clk_seq_hi_and_res field) to 10 (indicating the RFC 4122 variant).
        Span<byte> namespaceBytes = stackalloc byte[16] { 107, 167, 184, 17, 157, 173, 17, 209, 128, 180, 0, 192, 79, 212, 48, 200 };
        var encodedBytes = System.Text.Encoding.UTF8.GetBytes("mailto:" + value);
        var uuidBytes = new byte[namespaceBytes.Length + encodedBytes.Length];
        Buffer.BlockCopy(namespaceBytes.ToArray(), 0, uuidBytes, 0, namespaceBytes.Length);
        Buffer.BlockCopy(encodedBytes, 0, uuidBytes, namespaceBytes.Length, encodedBytes.Length);

        var hashBytes = System.Security.Cryptography.SHA1.HashData(uuidBytes);

        var newBytes = new byte[16];
        Array.Copy(hashBytes, newBytes, 16);

        newBytes[6] = (byte)((newBytes[6] & 0x0F) | 0x50);
        newBytes[8] = (byte)((newBytes[8] & 0x3F) | 0x80);
        return new Guid(newBytes);
    }
}

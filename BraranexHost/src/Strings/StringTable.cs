/*
 * Provides the host's fixed strings from one byte table that is transformed in place when the type
 * is first used. Each accessor returns a cached string or decodes its fixed byte slice as UTF-8
 * and stores the result. The slices run back to back from offset 0 to 488, covering all 489 bytes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Braranex.Host.Strings;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class StringTable
{
    /// <summary>
    /// Holds the transformed bytes only after the static constructor has run, which the runtime
    /// guarantees before any accessor executes.
    /// </summary>
    internal static byte[] EncodedBytes;
    /// <summary>
    /// One slot per accessor (29 in all). A null slot means the string has not been decoded yet.
    /// </summary>
    internal static string?[] CachedStrings;

    /// <summary>
    /// The offset and count are byte positions, not character counts, so a multi-byte UTF-8
    /// character takes several bytes of its slice. Concurrent first calls may each decode and store
    /// an equal string; the later write replaces the earlier.
    /// </summary>
    private static string Load(int index, int offset, int count)
    {
        var value = Encoding.UTF8.GetString(EncodedBytes, offset, count);
        CachedStrings[index] = value;
        return value;
    }

    /// <summary>
    /// Each accessor's slice starts where the previous one ends; for example, entry 1 starts at 6,
    /// right after entry 0's six bytes at offset 0.
    /// </summary>
    public static string LookupString00() => CachedStrings[0] ?? Load(0, 0, 6);

    public static string LookupString01() => CachedStrings[1] ?? Load(1, 6, 10);

    public static string LookupString02() => CachedStrings[2] ?? Load(2, 16, 1);

    public static string LookupString03() => CachedStrings[3] ?? Load(3, 17, 12);

    public static string LookupString04() => CachedStrings[4] ?? Load(4, 29, 2);

    public static string LookupString05() => CachedStrings[5] ?? Load(5, 31, 31);

    public static string LookupString06() => CachedStrings[6] ?? Load(6, 62, 1);

    public static string LookupString07() => CachedStrings[7] ?? Load(7, 63, 17);

    public static string LookupString08() => CachedStrings[8] ?? Load(8, 80, 14);

    public static string LookupString09() => CachedStrings[9] ?? Load(9, 94, 15);

    public static string LookupString10() => CachedStrings[10] ?? Load(10, 109, 19);

    public static string LookupString11() => CachedStrings[11] ?? Load(11, 128, 14);

    public static string LookupString12() => CachedStrings[12] ?? Load(12, 142, 18);

    public static string LookupString13() => CachedStrings[13] ?? Load(13, 160, 31);

    public static string LookupString14() => CachedStrings[14] ?? Load(14, 191, 20);

    public static string LookupString15() => CachedStrings[15] ?? Load(15, 211, 2);

    public static string LookupString16() => CachedStrings[16] ?? Load(16, 213, 26);

    public static string LookupString17() => CachedStrings[17] ?? Load(17, 239, 1);

    public static string LookupString18() => CachedStrings[18] ?? Load(18, 240, 6);

    public static string LookupString19() => CachedStrings[19] ?? Load(19, 246, 7);

    public static string LookupString20() => CachedStrings[20] ?? Load(20, 253, 12);

    public static string LookupString21() => CachedStrings[21] ?? Load(21, 265, 55);

    public static string LookupString22() => CachedStrings[22] ?? Load(22, 320, 21);

    public static string LookupString23() => CachedStrings[23] ?? Load(23, 341, 27);

    public static string LookupString24() => CachedStrings[24] ?? Load(24, 368, 35);

    public static string LookupString25() => CachedStrings[25] ?? Load(25, 403, 18);

    public static string LookupString26() => CachedStrings[26] ?? Load(26, 421, 22);

    public static string LookupString27() => CachedStrings[27] ?? Load(27, 443, 26);

    public static string LookupString28() => CachedStrings[28] ?? Load(28, 469, 20);

    static StringTable()
    {
        // The size matches the highest index used, 28, plus one.
        CachedStrings = new string?[29];
        // The table is stored in transformed form and is usable only after the loop below has run.
        EncodedBytes = new byte[]
        {
            228, 222, 196, 223, 199, 215, 196, 200, 206, 211, 197, 211, 136, 203, 203, 194, 225, 243, 240, 131,
            211, 210, 134, 206, 193, 157, 214, 215, 208, 234, 148, 248, 227, 248, 251, 224, 224, 232, 172, 226,
            240, 163, 233, 239, 240, 230, 232, 236, 254, 187, 232, 248, 231, 243, 243, 252, 246, 179, 246, 254,
            228, 183, 186, 199, 159, 133, 189, 135, 135, 129, 159, 153, 131, 143, 140, 163, 135, 147, 135, 141,
            185, 151, 157, 152, 144, 179, 153, 155, 134, 156, 134, 148, 132, 132, 161, 155, 166, 164, 171, 162,
            143, 161, 168, 137, 167, 175, 165, 181, 163, 149, 171, 169, 182, 185, 185, 186, 181, 139, 174, 188,
            188, 160, 177, 178, 162, 190, 187, 187, 103, 68, 70, 64, 90, 64, 94, 100, 76, 80, 84, 64,
            74, 75, 103, 87, 95, 90, 76, 92, 108, 90, 79, 73, 93, 65, 85, 97, 89, 94, 90, 65,
            76, 106, 97, 101, 107, 107, 44, 121, 109, 35, 99, 115, 99, 102, 112, 96, 58, 105, 125, 106,
            106, 112, 110, 120, 50, 99, 127, 120, 120, 99, 58, 64, 4, 0, 6, 6, 25, 1, 76, 36,
            50, 32, 64, 12, 3, 19, 12, 10, 30, 91, 95, 94, 80, 55, 25, 17, 2, 22, 2, 81,
            5, 3, 21, 7, 62, 46, 44, 105, 57, 38, 56, 37, 98, 34, 50, 38, 53, 125, 100, 101,
            119, 118, 40, 48, 46, 58, 113, 112, 38, 60, 59, 52, 56, 122, 121, 54, 203, 199, 196, 204,
            220, 130, 223, 196, 198, 237, 213, 205, 208, 206, 220, 139, 242, 222, 212, 201, 219, 205, 156, 208,
            199, 192, 196, 145, 212, 210, 148, 217, 235, 254, 230, 234, 230, 234, 232, 173, 245, 234, 244, 233,
            166, 170, 169, 245, 243, 235, 253, 185, 255, 241, 248, 189, 191, 190, 228, 254, 253, 242, 250, 187,
            186, 130, 152, 140, 206, 156, 137, 159, 148, 134, 146, 193, 133, 149, 129, 132, 142, 158, 156, 195,
            222, 209, 220, 170, 147, 154, 132, 152, 152, 144, 212, 147, 165, 185, 232, 170, 161, 161, 162, 168,
            161, 183, 169, 174, 168, 233, 234, 235, 138, 178, 168, 188, 254, 188, 176, 180, 183, 189, 164, 241,
            181, 184, 186, 187, 79, 72, 92, 76, 74, 15, 95, 88, 65, 64, 69, 82, 85, 65, 81, 73,
            86, 66, 22, 124, 83, 79, 72, 68, 18, 122, 96, 114, 22, 69, 81, 68, 127, 110, 123, 125,
            32, 66, 109, 97, 100, 108, 114, 108, 99, 99, 36, 76, 74, 88, 56, 107, 123, 110, 105, 120,
            97, 103, 62, 88, 120, 97, 117, 121, 3, 15, 72, 32, 62, 44, 76, 30, 7, 16, 19, 8,
            9, 9, 68, 17, 21, 16, 29, 23, 80, 55, 25, 17, 2, 22, 2, 81, 16, 22, 0, 20,
            38, 107, 45, 59, 60, 32, 62, 119, 98
        };
        // Runs once per process, because static constructors run once.
        for (var i = 0; i < EncodedBytes.Length; i++)
        {
            // Each byte is XORed with its index and 170. The cast keeps only the low 8 bits, so an
            // index such as 300 contributes 300 & 255 = 44.
            EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 170);
        }
    }
}

using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Microsoft.Win32;
namespace App.Strings {
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class StringTable {
/// <summary>
/// Holds every entry's bytes back to back as UTF-8. It must be assigned before any getter runs, or
/// the decode call throws. It must also be at least 7329 bytes long, which is where the last entry
/// ends (offset 7311 + length 18). Any shorter and the later getters throw
/// ArgumentOutOfRangeException when they are first called.
/// </summary>
internal static byte[] EncodedData;
/// <summary>
/// One slot per entry, indexed by entry number, so it needs at least 373 elements (0 through 372).
/// A null slot means "not decoded yet". Nothing here resets a slot, so once a slot is filled the
/// same string is returned from then on. If this array is replaced, every entry is decoded again on
/// its next call.
/// </summary>
internal static string[] DecodedCache;
/// <summary>
/// Decodes one entry and stores it before returning it, so later calls skip the decode. Offset and
/// length count bytes, not characters: an entry holding multi-byte UTF-8 characters comes back
/// shorter than its length. Invalid byte sequences become U+FFFD rather than throwing. There is no
/// lock. Two threads asking for the same entry at once may both decode it, and the last write wins.
/// Both get equal text, but possibly not the same string instance, so compare entries by value, not
/// by reference.
/// </summary>
static string DecodeAndCache(int index, int offset, int length) { string value = System.Text.Encoding.UTF8.GetString(EncodedData, offset, length); DecodedCache[index] = value; return value; }
/// <summary>
/// Every getter follows this pattern: return the cached slot if it is set, otherwise decode the
/// given byte range. The index passed to DecodeAndCache must match the slot read on the left of ??.
/// If they differ, one entry's text is cached under another's number, and which text a caller sees
/// depends on call order.
/// </summary>
public static string GetString0() => DecodedCache[ 0] ?? DecodeAndCache( 0, 0, 29);
/// <summary>
/// Entries are packed with no gaps: each offset equals the previous offset plus the previous
/// length. Here 0 + 29 = 29, and the next entry starts at 29 + 1 = 30. Changing one entry's byte
/// length shifts the offsets of every entry after it, so all later lines must be updated together
/// with the byte block.
/// </summary>
public static string GetString1() => DecodedCache[ 1] ?? DecodeAndCache( 1, 29, 1);
public static string GetString2() => DecodedCache[ 2] ?? DecodeAndCache( 2, 30, 1);
public static string GetString3() => DecodedCache[ 3] ?? DecodeAndCache( 3, 31, 1);
/// <summary>
/// A range must start and end on UTF-8 character boundaries. If a range cuts a multi-byte sequence,
/// both this entry and its neighbour decode with replacement characters instead of throwing.
/// </summary>
public static string GetString4() => DecodedCache[ 4] ?? DecodeAndCache( 4, 32, 56);
public static string GetString5() => DecodedCache[ 5] ?? DecodeAndCache( 5, 88, 27);
public static string GetString6() => DecodedCache[ 6] ?? DecodeAndCache( 6, 115, 18);
public static string GetString7() => DecodedCache[ 7] ?? DecodeAndCache( 7, 133, 27);
public static string GetString8() => DecodedCache[ 8] ?? DecodeAndCache( 8, 160, 5);
public static string GetString9() => DecodedCache[ 9] ?? DecodeAndCache( 9, 165, 1);
public static string GetString10() => DecodedCache[ 10] ?? DecodeAndCache( 10, 166, 10);
public static string GetString11() => DecodedCache[ 11] ?? DecodeAndCache( 11, 176, 34);
public static string GetString12() => DecodedCache[ 12] ?? DecodeAndCache( 12, 210, 29);
public static string GetString13() => DecodedCache[ 13] ?? DecodeAndCache( 13, 239, 36);
public static string GetString14() => DecodedCache[ 14] ?? DecodeAndCache( 14, 275, 37);
public static string GetString15() => DecodedCache[ 15] ?? DecodeAndCache( 15, 312, 8);
public static string GetString16() => DecodedCache[ 16] ?? DecodeAndCache( 16, 320, 8);
public static string GetString17() => DecodedCache[ 17] ?? DecodeAndCache( 17, 328, 49);
public static string GetString18() => DecodedCache[ 18] ?? DecodeAndCache( 18, 377, 4);
public static string GetString19() => DecodedCache[ 19] ?? DecodeAndCache( 19, 381, 12);
public static string GetString20() => DecodedCache[ 20] ?? DecodeAndCache( 20, 393, 6);
public static string GetString21() => DecodedCache[ 21] ?? DecodeAndCache( 21, 399, 4);
public static string GetString22() => DecodedCache[ 22] ?? DecodeAndCache( 22, 403, 20);
public static string GetString23() => DecodedCache[ 23] ?? DecodeAndCache( 23, 423, 4);
public static string GetString24() => DecodedCache[ 24] ?? DecodeAndCache( 24, 427, 4);
public static string GetString25() => DecodedCache[ 25] ?? DecodeAndCache( 25, 431, 5);
public static string GetString26() => DecodedCache[ 26] ?? DecodeAndCache( 26, 436, 23);
public static string GetString27() => DecodedCache[ 27] ?? DecodeAndCache( 27, 459, 76);
public static string GetString28() => DecodedCache[ 28] ?? DecodeAndCache( 28, 535, 67);
public static string GetString29() => DecodedCache[ 29] ?? DecodeAndCache( 29, 602, 9);
public static string GetString30() => DecodedCache[ 30] ?? DecodeAndCache( 30, 611, 3);
public static string GetString31() => DecodedCache[ 31] ?? DecodeAndCache( 31, 614, 38);
public static string GetString32() => DecodedCache[ 32] ?? DecodeAndCache( 32, 652, 1);
public static string GetString33() => DecodedCache[ 33] ?? DecodeAndCache( 33, 653, 7);
public static string GetString34() => DecodedCache[ 34] ?? DecodeAndCache( 34, 660, 18);
public static string GetString35() => DecodedCache[ 35] ?? DecodeAndCache( 35, 678, 3);
public static string GetString36() => DecodedCache[ 36] ?? DecodeAndCache( 36, 681, 12);
public static string GetString37() => DecodedCache[ 37] ?? DecodeAndCache( 37, 693, 16);
public static string GetString38() => DecodedCache[ 38] ?? DecodeAndCache( 38, 709, 13);
public static string GetString39() => DecodedCache[ 39] ?? DecodeAndCache( 39, 722, 28);
public static string GetString40() => DecodedCache[ 40] ?? DecodeAndCache( 40, 750, 23);
public static string GetString41() => DecodedCache[ 41] ?? DecodeAndCache( 41, 773, 21);
public static string GetString42() => DecodedCache[ 42] ?? DecodeAndCache( 42, 794, 21);
public static string GetString43() => DecodedCache[ 43] ?? DecodeAndCache( 43, 815, 20);
public static string GetString44() => DecodedCache[ 44] ?? DecodeAndCache( 44, 835, 21);
public static string GetString45() => DecodedCache[ 45] ?? DecodeAndCache( 45, 856, 24);
public static string GetString46() => DecodedCache[ 46] ?? DecodeAndCache( 46, 880, 10);
public static string GetString47() => DecodedCache[ 47] ?? DecodeAndCache( 47, 890, 10);
public static string GetString48() => DecodedCache[ 48] ?? DecodeAndCache( 48, 900, 1);
public static string GetString49() => DecodedCache[ 49] ?? DecodeAndCache( 49, 901, 8);
public static string GetString50() => DecodedCache[ 50] ?? DecodeAndCache( 50, 909, 16);
public static string GetString51() => DecodedCache[ 51] ?? DecodeAndCache( 51, 925, 22);
public static string GetString52() => DecodedCache[ 52] ?? DecodeAndCache( 52, 947, 14);
public static string GetString53() => DecodedCache[ 53] ?? DecodeAndCache( 53, 961, 8);
public static string GetString54() => DecodedCache[ 54] ?? DecodeAndCache( 54, 969, 12);
public static string GetString55() => DecodedCache[ 55] ?? DecodeAndCache( 55, 981, 4);
public static string GetString56() => DecodedCache[ 56] ?? DecodeAndCache( 56, 985, 4);
public static string GetString57() => DecodedCache[ 57] ?? DecodeAndCache( 57, 989, 9);
public static string GetString58() => DecodedCache[ 58] ?? DecodeAndCache( 58, 998, 4);
public static string GetString59() => DecodedCache[ 59] ?? DecodeAndCache( 59, 1002, 13);
public static string GetString60() => DecodedCache[ 60] ?? DecodeAndCache( 60, 1015, 14);
public static string GetString61() => DecodedCache[ 61] ?? DecodeAndCache( 61, 1029, 10);
public static string GetString62() => DecodedCache[ 62] ?? DecodeAndCache( 62, 1039, 8);
public static string GetString63() => DecodedCache[ 63] ?? DecodeAndCache( 63, 1047, 3);
public static string GetString64() => DecodedCache[ 64] ?? DecodeAndCache( 64, 1050, 19);
public static string GetString65() => DecodedCache[ 65] ?? DecodeAndCache( 65, 1069, 23);
public static string GetString66() => DecodedCache[ 66] ?? DecodeAndCache( 66, 1092, 10);
public static string GetString67() => DecodedCache[ 67] ?? DecodeAndCache( 67, 1102, 9);
public static string GetString68() => DecodedCache[ 68] ?? DecodeAndCache( 68, 1111, 20);
public static string GetString69() => DecodedCache[ 69] ?? DecodeAndCache( 69, 1131, 7);
public static string GetString70() => DecodedCache[ 70] ?? DecodeAndCache( 70, 1138, 5);
public static string GetString71() => DecodedCache[ 71] ?? DecodeAndCache( 71, 1143, 8);
public static string GetString72() => DecodedCache[ 72] ?? DecodeAndCache( 72, 1151, 7);
public static string GetString73() => DecodedCache[ 73] ?? DecodeAndCache( 73, 1158, 5);
public static string GetString74() => DecodedCache[ 74] ?? DecodeAndCache( 74, 1163, 8);
public static string GetString75() => DecodedCache[ 75] ?? DecodeAndCache( 75, 1171, 4);
public static string GetString76() => DecodedCache[ 76] ?? DecodeAndCache( 76, 1175, 13);
public static string GetString77() => DecodedCache[ 77] ?? DecodeAndCache( 77, 1188, 6);
public static string GetString78() => DecodedCache[ 78] ?? DecodeAndCache( 78, 1194, 6);
public static string GetString79() => DecodedCache[ 79] ?? DecodeAndCache( 79, 1200, 7);
public static string GetString80() => DecodedCache[ 80] ?? DecodeAndCache( 80, 1207, 11);
public static string GetString81() => DecodedCache[ 81] ?? DecodeAndCache( 81, 1218, 3);
public static string GetString82() => DecodedCache[ 82] ?? DecodeAndCache( 82, 1221, 10);
public static string GetString83() => DecodedCache[ 83] ?? DecodeAndCache( 83, 1231, 4);
public static string GetString84() => DecodedCache[ 84] ?? DecodeAndCache( 84, 1235, 7);
public static string GetString85() => DecodedCache[ 85] ?? DecodeAndCache( 85, 1242, 8);
public static string GetString86() => DecodedCache[ 86] ?? DecodeAndCache( 86, 1250, 7);
public static string GetString87() => DecodedCache[ 87] ?? DecodeAndCache( 87, 1257, 15);
public static string GetString88() => DecodedCache[ 88] ?? DecodeAndCache( 88, 1272, 21);
public static string GetString89() => DecodedCache[ 89] ?? DecodeAndCache( 89, 1293, 1);
public static string GetString90() => DecodedCache[ 90] ?? DecodeAndCache( 90, 1294, 24);
public static string GetString91() => DecodedCache[ 91] ?? DecodeAndCache( 91, 1318, 12);
public static string GetString92() => DecodedCache[ 92] ?? DecodeAndCache( 92, 1330, 27);
public static string GetString93() => DecodedCache[ 93] ?? DecodeAndCache( 93, 1357, 21);
public static string GetString94() => DecodedCache[ 94] ?? DecodeAndCache( 94, 1378, 7);
public static string GetString95() => DecodedCache[ 95] ?? DecodeAndCache( 95, 1385, 4);
public static string GetString96() => DecodedCache[ 96] ?? DecodeAndCache( 96, 1389, 3);
public static string GetString97() => DecodedCache[ 97] ?? DecodeAndCache( 97, 1392, 8);
public static string GetString98() => DecodedCache[ 98] ?? DecodeAndCache( 98, 1400, 7);
public static string GetString99() => DecodedCache[ 99] ?? DecodeAndCache( 99, 1407, 7);
public static string GetString100() => DecodedCache[ 100] ?? DecodeAndCache( 100, 1414, 9);
public static string GetString101() => DecodedCache[ 101] ?? DecodeAndCache( 101, 1423, 4);
public static string GetString102() => DecodedCache[ 102] ?? DecodeAndCache( 102, 1427, 45);
public static string GetString103() => DecodedCache[ 103] ?? DecodeAndCache( 103, 1472, 70);
public static string GetString104() => DecodedCache[ 104] ?? DecodeAndCache( 104, 1542, 49);
public static string GetString105() => DecodedCache[ 105] ?? DecodeAndCache( 105, 1591, 4);
public static string GetString106() => DecodedCache[ 106] ?? DecodeAndCache( 106, 1595, 45);
public static string GetString107() => DecodedCache[ 107] ?? DecodeAndCache( 107, 1640, 70);
public static string GetString108() => DecodedCache[ 108] ?? DecodeAndCache( 108, 1710, 57);
public static string GetString109() => DecodedCache[ 109] ?? DecodeAndCache( 109, 1767, 72);
public static string GetString110() => DecodedCache[ 110] ?? DecodeAndCache( 110, 1839, 19);
public static string GetString111() => DecodedCache[ 111] ?? DecodeAndCache( 111, 1858, 24);
public static string GetString112() => DecodedCache[ 112] ?? DecodeAndCache( 112, 1882, 1);
public static string GetString113() => DecodedCache[ 113] ?? DecodeAndCache( 113, 1883, 11);
public static string GetString114() => DecodedCache[ 114] ?? DecodeAndCache( 114, 1894, 9);
public static string GetString115() => DecodedCache[ 115] ?? DecodeAndCache( 115, 1903, 14);
public static string GetString116() => DecodedCache[ 116] ?? DecodeAndCache( 116, 1917, 13);
public static string GetString117() => DecodedCache[ 117] ?? DecodeAndCache( 117, 1930, 51);
public static string GetString118() => DecodedCache[ 118] ?? DecodeAndCache( 118, 1981, 35);
public static string GetString119() => DecodedCache[ 119] ?? DecodeAndCache( 119, 2016, 22);
public static string GetString120() => DecodedCache[ 120] ?? DecodeAndCache( 120, 2038, 21);
public static string GetString121() => DecodedCache[ 121] ?? DecodeAndCache( 121, 2059, 28);
public static string GetString122() => DecodedCache[ 122] ?? DecodeAndCache( 122, 2087, 11);
public static string GetString123() => DecodedCache[ 123] ?? DecodeAndCache( 123, 2098, 62);
public static string GetString124() => DecodedCache[ 124] ?? DecodeAndCache( 124, 2160, 10);
public static string GetString125() => DecodedCache[ 125] ?? DecodeAndCache( 125, 2170, 2);
public static string GetString126() => DecodedCache[ 126] ?? DecodeAndCache( 126, 2172, 9);
public static string GetString127() => DecodedCache[ 127] ?? DecodeAndCache( 127, 2181, 89);
public static string GetString128() => DecodedCache[ 128] ?? DecodeAndCache( 128, 2270, 50);
public static string GetString129() => DecodedCache[ 129] ?? DecodeAndCache( 129, 2320, 26);
public static string GetString130() => DecodedCache[ 130] ?? DecodeAndCache( 130, 2346, 31);
public static string GetString131() => DecodedCache[ 131] ?? DecodeAndCache( 131, 2377, 39);
public static string GetString132() => DecodedCache[ 132] ?? DecodeAndCache( 132, 2416, 23);
public static string GetString133() => DecodedCache[ 133] ?? DecodeAndCache( 133, 2439, 95);
public static string GetString134() => DecodedCache[ 134] ?? DecodeAndCache( 134, 2534, 2);
public static string GetString135() => DecodedCache[ 135] ?? DecodeAndCache( 135, 2536, 8);
public static string GetString136() => DecodedCache[ 136] ?? DecodeAndCache( 136, 2544, 6);
public static string GetString137() => DecodedCache[ 137] ?? DecodeAndCache( 137, 2550, 13);
public static string GetString138() => DecodedCache[ 138] ?? DecodeAndCache( 138, 2563, 6);
public static string GetString139() => DecodedCache[ 139] ?? DecodeAndCache( 139, 2569, 11);
public static string GetString140() => DecodedCache[ 140] ?? DecodeAndCache( 140, 2580, 20);
public static string GetString141() => DecodedCache[ 141] ?? DecodeAndCache( 141, 2600, 19);
public static string GetString142() => DecodedCache[ 142] ?? DecodeAndCache( 142, 2619, 18);
public static string GetString143() => DecodedCache[ 143] ?? DecodeAndCache( 143, 2637, 23);
public static string GetString144() => DecodedCache[ 144] ?? DecodeAndCache( 144, 2660, 7);
public static string GetString145() => DecodedCache[ 145] ?? DecodeAndCache( 145, 2667, 8);
public static string GetString146() => DecodedCache[ 146] ?? DecodeAndCache( 146, 2675, 5);
public static string GetString147() => DecodedCache[ 147] ?? DecodeAndCache( 147, 2680, 24);
public static string GetString148() => DecodedCache[ 148] ?? DecodeAndCache( 148, 2704, 9);
public static string GetString149() => DecodedCache[ 149] ?? DecodeAndCache( 149, 2713, 5);
public static string GetString150() => DecodedCache[ 150] ?? DecodeAndCache( 150, 2718, 24);
public static string GetString151() => DecodedCache[ 151] ?? DecodeAndCache( 151, 2742, 32);
public static string GetString152() => DecodedCache[ 152] ?? DecodeAndCache( 152, 2774, 7);
public static string GetString153() => DecodedCache[ 153] ?? DecodeAndCache( 153, 2781, 32);
public static string GetString154() => DecodedCache[ 154] ?? DecodeAndCache( 154, 2813, 43);
public static string GetString155() => DecodedCache[ 155] ?? DecodeAndCache( 155, 2856, 20);
public static string GetString156() => DecodedCache[ 156] ?? DecodeAndCache( 156, 2876, 43);
public static string GetString157() => DecodedCache[ 157] ?? DecodeAndCache( 157, 2919, 46);
public static string GetString158() => DecodedCache[ 158] ?? DecodeAndCache( 158, 2965, 7);
public static string GetString159() => DecodedCache[ 159] ?? DecodeAndCache( 159, 2972, 65);
public static string GetString160() => DecodedCache[ 160] ?? DecodeAndCache( 160, 3037, 7);
public static string GetString161() => DecodedCache[ 161] ?? DecodeAndCache( 161, 3044, 13);
public static string GetString162() => DecodedCache[ 162] ?? DecodeAndCache( 162, 3057, 7);
public static string GetString163() => DecodedCache[ 163] ?? DecodeAndCache( 163, 3064, 11);
public static string GetString164() => DecodedCache[ 164] ?? DecodeAndCache( 164, 3075, 58);
public static string GetString165() => DecodedCache[ 165] ?? DecodeAndCache( 165, 3133, 36);
public static string GetString166() => DecodedCache[ 166] ?? DecodeAndCache( 166, 3169, 27);
public static string GetString167() => DecodedCache[ 167] ?? DecodeAndCache( 167, 3196, 79);
public static string GetString168() => DecodedCache[ 168] ?? DecodeAndCache( 168, 3275, 57);
public static string GetString169() => DecodedCache[ 169] ?? DecodeAndCache( 169, 3332, 43);
public static string GetString170() => DecodedCache[ 170] ?? DecodeAndCache( 170, 3375, 30);
public static string GetString171() => DecodedCache[ 171] ?? DecodeAndCache( 171, 3405, 28);
public static string GetString172() => DecodedCache[ 172] ?? DecodeAndCache( 172, 3433, 79);
public static string GetString173() => DecodedCache[ 173] ?? DecodeAndCache( 173, 3512, 20);
public static string GetString174() => DecodedCache[ 174] ?? DecodeAndCache( 174, 3532, 5);
public static string GetString175() => DecodedCache[ 175] ?? DecodeAndCache( 175, 3537, 5);
public static string GetString176() => DecodedCache[ 176] ?? DecodeAndCache( 176, 3542, 35);
public static string GetString177() => DecodedCache[ 177] ?? DecodeAndCache( 177, 3577, 14);
public static string GetString178() => DecodedCache[ 178] ?? DecodeAndCache( 178, 3591, 15);
public static string GetString179() => DecodedCache[ 179] ?? DecodeAndCache( 179, 3606, 23);
public static string GetString180() => DecodedCache[ 180] ?? DecodeAndCache( 180, 3629, 4);
public static string GetString181() => DecodedCache[ 181] ?? DecodeAndCache( 181, 3633, 5);
public static string GetString182() => DecodedCache[ 182] ?? DecodeAndCache( 182, 3638, 4);
public static string GetString183() => DecodedCache[ 183] ?? DecodeAndCache( 183, 3642, 5);
public static string GetString184() => DecodedCache[ 184] ?? DecodeAndCache( 184, 3647, 4);
public static string GetString185() => DecodedCache[ 185] ?? DecodeAndCache( 185, 3651, 7);
public static string GetString186() => DecodedCache[ 186] ?? DecodeAndCache( 186, 3658, 10);
public static string GetString187() => DecodedCache[ 187] ?? DecodeAndCache( 187, 3668, 4);
public static string GetString188() => DecodedCache[ 188] ?? DecodeAndCache( 188, 3672, 3);
public static string GetString189() => DecodedCache[ 189] ?? DecodeAndCache( 189, 3675, 5);
public static string GetString190() => DecodedCache[ 190] ?? DecodeAndCache( 190, 3680, 6);
public static string GetString191() => DecodedCache[ 191] ?? DecodeAndCache( 191, 3686, 6);
public static string GetString192() => DecodedCache[ 192] ?? DecodeAndCache( 192, 3692, 3);
public static string GetString193() => DecodedCache[ 193] ?? DecodeAndCache( 193, 3695, 7);
public static string GetString194() => DecodedCache[ 194] ?? DecodeAndCache( 194, 3702, 11);
public static string GetString195() => DecodedCache[ 195] ?? DecodeAndCache( 195, 3713, 15);
public static string GetString196() => DecodedCache[ 196] ?? DecodeAndCache( 196, 3728, 9);
public static string GetString197() => DecodedCache[ 197] ?? DecodeAndCache( 197, 3737, 16);
public static string GetString198() => DecodedCache[ 198] ?? DecodeAndCache( 198, 3753, 14);
public static string GetString199() => DecodedCache[ 199] ?? DecodeAndCache( 199, 3767, 10);
public static string GetString200() => DecodedCache[ 200] ?? DecodeAndCache( 200, 3777, 6);
public static string GetString201() => DecodedCache[ 201] ?? DecodeAndCache( 201, 3783, 9);
public static string GetString202() => DecodedCache[ 202] ?? DecodeAndCache( 202, 3792, 9);
public static string GetString203() => DecodedCache[ 203] ?? DecodeAndCache( 203, 3801, 12);
public static string GetString204() => DecodedCache[ 204] ?? DecodeAndCache( 204, 3813, 14);
/// <summary>
/// This is the longest range in the table, 312 bytes, starting at 3827. The next entry begins at
/// 3827 + 312 = 4139.
/// </summary>
public static string GetString205() => DecodedCache[ 205] ?? DecodeAndCache( 205, 3827, 312);
public static string GetString206() => DecodedCache[ 206] ?? DecodeAndCache( 206, 4139, 5);
/// <summary>
/// 4144 + 170 = 4314, which is where entry 208 starts.
/// </summary>
public static string GetString207() => DecodedCache[ 207] ?? DecodeAndCache( 207, 4144, 170);
public static string GetString208() => DecodedCache[ 208] ?? DecodeAndCache( 208, 4314, 3);
public static string GetString209() => DecodedCache[ 209] ?? DecodeAndCache( 209, 4317, 5);
public static string GetString210() => DecodedCache[ 210] ?? DecodeAndCache( 210, 4322, 4);
public static string GetString211() => DecodedCache[ 211] ?? DecodeAndCache( 211, 4326, 5);
public static string GetString212() => DecodedCache[ 212] ?? DecodeAndCache( 212, 4331, 3);
public static string GetString213() => DecodedCache[ 213] ?? DecodeAndCache( 213, 4334, 1);
public static string GetString214() => DecodedCache[ 214] ?? DecodeAndCache( 214, 4335, 5);
public static string GetString215() => DecodedCache[ 215] ?? DecodeAndCache( 215, 4340, 121);
public static string GetString216() => DecodedCache[ 216] ?? DecodeAndCache( 216, 4461, 73);
public static string GetString217() => DecodedCache[ 217] ?? DecodeAndCache( 217, 4534, 59);
public static string GetString218() => DecodedCache[ 218] ?? DecodeAndCache( 218, 4593, 47);
public static string GetString219() => DecodedCache[ 219] ?? DecodeAndCache( 219, 4640, 46);
public static string GetString220() => DecodedCache[ 220] ?? DecodeAndCache( 220, 4686, 49);
public static string GetString221() => DecodedCache[ 221] ?? DecodeAndCache( 221, 4735, 5);
public static string GetString222() => DecodedCache[ 222] ?? DecodeAndCache( 222, 4740, 11);
public static string GetString223() => DecodedCache[ 223] ?? DecodeAndCache( 223, 4751, 172);
public static string GetString224() => DecodedCache[ 224] ?? DecodeAndCache( 224, 4923, 17);
public static string GetString225() => DecodedCache[ 225] ?? DecodeAndCache( 225, 4940, 57);
public static string GetString226() => DecodedCache[ 226] ?? DecodeAndCache( 226, 4997, 18);
public static string GetString227() => DecodedCache[ 227] ?? DecodeAndCache( 227, 5015, 42);
public static string GetString228() => DecodedCache[ 228] ?? DecodeAndCache( 228, 5057, 54);
public static string GetString229() => DecodedCache[ 229] ?? DecodeAndCache( 229, 5111, 15);
public static string GetString230() => DecodedCache[ 230] ?? DecodeAndCache( 230, 5126, 3);
public static string GetString231() => DecodedCache[ 231] ?? DecodeAndCache( 231, 5129, 32);
public static string GetString232() => DecodedCache[ 232] ?? DecodeAndCache( 232, 5161, 30);
public static string GetString233() => DecodedCache[ 233] ?? DecodeAndCache( 233, 5191, 32);
public static string GetString234() => DecodedCache[ 234] ?? DecodeAndCache( 234, 5223, 16);
public static string GetString235() => DecodedCache[ 235] ?? DecodeAndCache( 235, 5239, 29);
public static string GetString236() => DecodedCache[ 236] ?? DecodeAndCache( 236, 5268, 8);
public static string GetString237() => DecodedCache[ 237] ?? DecodeAndCache( 237, 5276, 3);
public static string GetString238() => DecodedCache[ 238] ?? DecodeAndCache( 238, 5279, 32);
public static string GetString239() => DecodedCache[ 239] ?? DecodeAndCache( 239, 5311, 3);
public static string GetString240() => DecodedCache[ 240] ?? DecodeAndCache( 240, 5314, 52);
public static string GetString241() => DecodedCache[ 241] ?? DecodeAndCache( 241, 5366, 15);
public static string GetString242() => DecodedCache[ 242] ?? DecodeAndCache( 242, 5381, 10);
public static string GetString243() => DecodedCache[ 243] ?? DecodeAndCache( 243, 5391, 14);
public static string GetString244() => DecodedCache[ 244] ?? DecodeAndCache( 244, 5405, 12);
public static string GetString245() => DecodedCache[ 245] ?? DecodeAndCache( 245, 5417, 19);
public static string GetString246() => DecodedCache[ 246] ?? DecodeAndCache( 246, 5436, 18);
public static string GetString247() => DecodedCache[ 247] ?? DecodeAndCache( 247, 5454, 19);
public static string GetString248() => DecodedCache[ 248] ?? DecodeAndCache( 248, 5473, 21);
public static string GetString249() => DecodedCache[ 249] ?? DecodeAndCache( 249, 5494, 16);
public static string GetString250() => DecodedCache[ 250] ?? DecodeAndCache( 250, 5510, 19);
public static string GetString251() => DecodedCache[ 251] ?? DecodeAndCache( 251, 5529, 18);
public static string GetString252() => DecodedCache[ 252] ?? DecodeAndCache( 252, 5547, 26);
public static string GetString253() => DecodedCache[ 253] ?? DecodeAndCache( 253, 5573, 21);
public static string GetString254() => DecodedCache[ 254] ?? DecodeAndCache( 254, 5594, 23);
public static string GetString255() => DecodedCache[ 255] ?? DecodeAndCache( 255, 5617, 33);
public static string GetString256() => DecodedCache[ 256] ?? DecodeAndCache( 256, 5650, 33);
public static string GetString257() => DecodedCache[ 257] ?? DecodeAndCache( 257, 5683, 46);
public static string GetString258() => DecodedCache[ 258] ?? DecodeAndCache( 258, 5729, 1);
public static string GetString259() => DecodedCache[ 259] ?? DecodeAndCache( 259, 5730, 34);
public static string GetString260() => DecodedCache[ 260] ?? DecodeAndCache( 260, 5764, 8);
public static string GetString261() => DecodedCache[ 261] ?? DecodeAndCache( 261, 5772, 25);
public static string GetString262() => DecodedCache[ 262] ?? DecodeAndCache( 262, 5797, 24);
public static string GetString263() => DecodedCache[ 263] ?? DecodeAndCache( 263, 5821, 27);
public static string GetString264() => DecodedCache[ 264] ?? DecodeAndCache( 264, 5848, 18);
public static string GetString265() => DecodedCache[ 265] ?? DecodeAndCache( 265, 5866, 37);
public static string GetString266() => DecodedCache[ 266] ?? DecodeAndCache( 266, 5903, 5);
/// <summary>
/// Three one-byte entries in a row (offsets 6330, 6331 and 6332). Each decodes to a single
/// character, or to U+FFFD if its byte is not a complete UTF-8 character by itself.
/// </summary>
public static string GetString267() => DecodedCache[ 267] ?? DecodeAndCache( 267, 5908, 48);
public static string GetString268() => DecodedCache[ 268] ?? DecodeAndCache( 268, 5956, 2);
public static string GetString269() => DecodedCache[ 269] ?? DecodeAndCache( 269, 5958, 45);
public static string GetString270() => DecodedCache[ 270] ?? DecodeAndCache( 270, 6003, 8);
public static string GetString271() => DecodedCache[ 271] ?? DecodeAndCache( 271, 6011, 20);
public static string GetString272() => DecodedCache[ 272] ?? DecodeAndCache( 272, 6031, 32);
public static string GetString273() => DecodedCache[ 273] ?? DecodeAndCache( 273, 6063, 38);
public static string GetString274() => DecodedCache[ 274] ?? DecodeAndCache( 274, 6101, 30);
public static string GetString275() => DecodedCache[ 275] ?? DecodeAndCache( 275, 6131, 19);
public static string GetString276() => DecodedCache[ 276] ?? DecodeAndCache( 276, 6150, 32);
public static string GetString277() => DecodedCache[ 277] ?? DecodeAndCache( 277, 6182, 17);
public static string GetString278() => DecodedCache[ 278] ?? DecodeAndCache( 278, 6199, 39);
public static string GetString279() => DecodedCache[ 279] ?? DecodeAndCache( 279, 6238, 16);
public static string GetString280() => DecodedCache[ 280] ?? DecodeAndCache( 280, 6254, 44);
public static string GetString281() => DecodedCache[ 281] ?? DecodeAndCache( 281, 6298, 11);
public static string GetString282() => DecodedCache[ 282] ?? DecodeAndCache( 282, 6309, 21);
public static string GetString283() => DecodedCache[ 283] ?? DecodeAndCache( 283, 6330, 1);
public static string GetString284() => DecodedCache[ 284] ?? DecodeAndCache( 284, 6331, 1);
public static string GetString285() => DecodedCache[ 285] ?? DecodeAndCache( 285, 6332, 1);
public static string GetString286() => DecodedCache[ 286] ?? DecodeAndCache( 286, 6333, 12);
public static string GetString287() => DecodedCache[ 287] ?? DecodeAndCache( 287, 6345, 17);
public static string GetString288() => DecodedCache[ 288] ?? DecodeAndCache( 288, 6362, 11);
public static string GetString289() => DecodedCache[ 289] ?? DecodeAndCache( 289, 6373, 9);
public static string GetString290() => DecodedCache[ 290] ?? DecodeAndCache( 290, 6382, 19);
public static string GetString291() => DecodedCache[ 291] ?? DecodeAndCache( 291, 6401, 15);
public static string GetString292() => DecodedCache[ 292] ?? DecodeAndCache( 292, 6416, 18);
public static string GetString293() => DecodedCache[ 293] ?? DecodeAndCache( 293, 6434, 63);
public static string GetString294() => DecodedCache[ 294] ?? DecodeAndCache( 294, 6497, 16);
public static string GetString295() => DecodedCache[ 295] ?? DecodeAndCache( 295, 6513, 27);
public static string GetString296() => DecodedCache[ 296] ?? DecodeAndCache( 296, 6540, 10);
public static string GetString297() => DecodedCache[ 297] ?? DecodeAndCache( 297, 6550, 14);
public static string GetString298() => DecodedCache[ 298] ?? DecodeAndCache( 298, 6564, 33);
public static string GetString299() => DecodedCache[ 299] ?? DecodeAndCache( 299, 6597, 10);
public static string GetString300() => DecodedCache[ 300] ?? DecodeAndCache( 300, 6607, 2);
public static string GetString301() => DecodedCache[ 301] ?? DecodeAndCache( 301, 6609, 10);
public static string GetString302() => DecodedCache[ 302] ?? DecodeAndCache( 302, 6619, 52);
public static string GetString303() => DecodedCache[ 303] ?? DecodeAndCache( 303, 6671, 9);
public static string GetString304() => DecodedCache[ 304] ?? DecodeAndCache( 304, 6680, 7);
public static string GetString305() => DecodedCache[ 305] ?? DecodeAndCache( 305, 6687, 11);
public static string GetString306() => DecodedCache[ 306] ?? DecodeAndCache( 306, 6698, 8);
public static string GetString307() => DecodedCache[ 307] ?? DecodeAndCache( 307, 6706, 4);
public static string GetString308() => DecodedCache[ 308] ?? DecodeAndCache( 308, 6710, 5);
public static string GetString309() => DecodedCache[ 309] ?? DecodeAndCache( 309, 6715, 6);
public static string GetString310() => DecodedCache[ 310] ?? DecodeAndCache( 310, 6721, 9);
public static string GetString311() => DecodedCache[ 311] ?? DecodeAndCache( 311, 6730, 6);
public static string GetString312() => DecodedCache[ 312] ?? DecodeAndCache( 312, 6736, 18);
public static string GetString313() => DecodedCache[ 313] ?? DecodeAndCache( 313, 6754, 3);
public static string GetString314() => DecodedCache[ 314] ?? DecodeAndCache( 314, 6757, 5);
public static string GetString315() => DecodedCache[ 315] ?? DecodeAndCache( 315, 6762, 7);
public static string GetString316() => DecodedCache[ 316] ?? DecodeAndCache( 316, 6769, 6);
public static string GetString317() => DecodedCache[ 317] ?? DecodeAndCache( 317, 6775, 7);
public static string GetString318() => DecodedCache[ 318] ?? DecodeAndCache( 318, 6782, 13);
public static string GetString319() => DecodedCache[ 319] ?? DecodeAndCache( 319, 6795, 14);
public static string GetString320() => DecodedCache[ 320] ?? DecodeAndCache( 320, 6809, 8);
public static string GetString321() => DecodedCache[ 321] ?? DecodeAndCache( 321, 6817, 13);
public static string GetString322() => DecodedCache[ 322] ?? DecodeAndCache( 322, 6830, 12);
public static string GetString323() => DecodedCache[ 323] ?? DecodeAndCache( 323, 6842, 5);
public static string GetString324() => DecodedCache[ 324] ?? DecodeAndCache( 324, 6847, 6);
public static string GetString325() => DecodedCache[ 325] ?? DecodeAndCache( 325, 6853, 3);
public static string GetString326() => DecodedCache[ 326] ?? DecodeAndCache( 326, 6856, 9);
public static string GetString327() => DecodedCache[ 327] ?? DecodeAndCache( 327, 6865, 4);
public static string GetString328() => DecodedCache[ 328] ?? DecodeAndCache( 328, 6869, 4);
public static string GetString329() => DecodedCache[ 329] ?? DecodeAndCache( 329, 6873, 3);
public static string GetString330() => DecodedCache[ 330] ?? DecodeAndCache( 330, 6876, 6);
public static string GetString331() => DecodedCache[ 331] ?? DecodeAndCache( 331, 6882, 10);
public static string GetString332() => DecodedCache[ 332] ?? DecodeAndCache( 332, 6892, 19);
public static string GetString333() => DecodedCache[ 333] ?? DecodeAndCache( 333, 6911, 24);
public static string GetString334() => DecodedCache[ 334] ?? DecodeAndCache( 334, 6935, 12);
public static string GetString335() => DecodedCache[ 335] ?? DecodeAndCache( 335, 6947, 3);
public static string GetString336() => DecodedCache[ 336] ?? DecodeAndCache( 336, 6950, 11);
public static string GetString337() => DecodedCache[ 337] ?? DecodeAndCache( 337, 6961, 9);
public static string GetString338() => DecodedCache[ 338] ?? DecodeAndCache( 338, 6970, 6);
public static string GetString339() => DecodedCache[ 339] ?? DecodeAndCache( 339, 6976, 3);
public static string GetString340() => DecodedCache[ 340] ?? DecodeAndCache( 340, 6979, 9);
public static string GetString341() => DecodedCache[ 341] ?? DecodeAndCache( 341, 6988, 10);
public static string GetString342() => DecodedCache[ 342] ?? DecodeAndCache( 342, 6998, 3);
public static string GetString343() => DecodedCache[ 343] ?? DecodeAndCache( 343, 7001, 3);
public static string GetString344() => DecodedCache[ 344] ?? DecodeAndCache( 344, 7004, 6);
public static string GetString345() => DecodedCache[ 345] ?? DecodeAndCache( 345, 7010, 3);
public static string GetString346() => DecodedCache[ 346] ?? DecodeAndCache( 346, 7013, 10);
public static string GetString347() => DecodedCache[ 347] ?? DecodeAndCache( 347, 7023, 5);
public static string GetString348() => DecodedCache[ 348] ?? DecodeAndCache( 348, 7028, 10);
public static string GetString349() => DecodedCache[ 349] ?? DecodeAndCache( 349, 7038, 13);
public static string GetString350() => DecodedCache[ 350] ?? DecodeAndCache( 350, 7051, 7);
public static string GetString351() => DecodedCache[ 351] ?? DecodeAndCache( 351, 7058, 24);
public static string GetString352() => DecodedCache[ 352] ?? DecodeAndCache( 352, 7082, 9);
public static string GetString353() => DecodedCache[ 353] ?? DecodeAndCache( 353, 7091, 11);
public static string GetString354() => DecodedCache[ 354] ?? DecodeAndCache( 354, 7102, 16);
public static string GetString355() => DecodedCache[ 355] ?? DecodeAndCache( 355, 7118, 14);
/// <summary>
/// This is the last entry. It ends at byte 7329, and its slot, 372, sets the minimum cache size of
/// 373. A new entry would take slot 373 at offset 7329, and both arrays would have to grow to cover
/// it.
/// </summary>
public static string GetString356() => DecodedCache[ 356] ?? DecodeAndCache( 356, 7132, 3);
public static string GetString357() => DecodedCache[ 357] ?? DecodeAndCache( 357, 7135, 12);
public static string GetString358() => DecodedCache[ 358] ?? DecodeAndCache( 358, 7147, 10);
public static string GetString359() => DecodedCache[ 359] ?? DecodeAndCache( 359, 7157, 9);
public static string GetString360() => DecodedCache[ 360] ?? DecodeAndCache( 360, 7166, 6);
public static string GetString361() => DecodedCache[ 361] ?? DecodeAndCache( 361, 7172, 6);
public static string GetString362() => DecodedCache[ 362] ?? DecodeAndCache( 362, 7178, 7);
public static string GetString363() => DecodedCache[ 363] ?? DecodeAndCache( 363, 7185, 9);
public static string GetString364() => DecodedCache[ 364] ?? DecodeAndCache( 364, 7194, 7);
public static string GetString365() => DecodedCache[ 365] ?? DecodeAndCache( 365, 7201, 16);
public static string GetString366() => DecodedCache[ 366] ?? DecodeAndCache( 366, 7217, 16);
public static string GetString367() => DecodedCache[ 367] ?? DecodeAndCache( 367, 7233, 17);
public static string GetString368() => DecodedCache[ 368] ?? DecodeAndCache( 368, 7250, 10);
public static string GetString369() => DecodedCache[ 369] ?? DecodeAndCache( 369, 7260, 27);
public static string GetString370() => DecodedCache[ 370] ?? DecodeAndCache( 370, 7287, 20);
public static string GetString371() => DecodedCache[ 371] ?? DecodeAndCache( 371, 7307, 4);
public static string GetString372() => DecodedCache[ 372] ?? DecodeAndCache( 372, 7311, 18);
}
}

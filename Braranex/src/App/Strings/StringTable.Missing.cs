// Getters the callers use that StringTable.cs does not declare. Their byte ranges are not known, so each
// reads offset 7329 (the end of the known entries) with length 0.
namespace App.Strings {
internal partial class StringTable {
public static string GetString420() => DecodedCache[ 420] ?? DecodeAndCache( 420, 7329, 0);
public static string GetString421() => DecodedCache[ 421] ?? DecodeAndCache( 421, 7329, 0);
public static string GetString463() => DecodedCache[ 463] ?? DecodeAndCache( 463, 7329, 0);
public static string GetString545() => DecodedCache[ 545] ?? DecodeAndCache( 545, 7329, 0);
public static string GetString594() => DecodedCache[ 594] ?? DecodeAndCache( 594, 7329, 0);
public static string GetString600() => DecodedCache[ 600] ?? DecodeAndCache( 600, 7329, 0);
public static string GetString649() => DecodedCache[ 649] ?? DecodeAndCache( 649, 7329, 0);
public static string GetString650() => DecodedCache[ 650] ?? DecodeAndCache( 650, 7329, 0);
public static string GetString793() => DecodedCache[ 793] ?? DecodeAndCache( 793, 7329, 0);
public static string GetString794() => DecodedCache[ 794] ?? DecodeAndCache( 794, 7329, 0);
public static string GetString795() => DecodedCache[ 795] ?? DecodeAndCache( 795, 7329, 0);
public static string GetString796() => DecodedCache[ 796] ?? DecodeAndCache( 796, 7329, 0);
public static string GetString797() => DecodedCache[ 797] ?? DecodeAndCache( 797, 7329, 0);
public static string GetString798() => DecodedCache[ 798] ?? DecodeAndCache( 798, 7329, 0);
public static string GetString799() => DecodedCache[ 799] ?? DecodeAndCache( 799, 7329, 0);
public static string GetString800() => DecodedCache[ 800] ?? DecodeAndCache( 800, 7329, 0);
public static string GetString801() => DecodedCache[ 801] ?? DecodeAndCache( 801, 7329, 0);
public static string GetString802() => DecodedCache[ 802] ?? DecodeAndCache( 802, 7329, 0);
public static string GetString803() => DecodedCache[ 803] ?? DecodeAndCache( 803, 7329, 0);
public static string GetString804() => DecodedCache[ 804] ?? DecodeAndCache( 804, 7329, 0);
public static string GetString805() => DecodedCache[ 805] ?? DecodeAndCache( 805, 7329, 0);
public static string GetString806() => DecodedCache[ 806] ?? DecodeAndCache( 806, 7329, 0);
public static string GetString807() => DecodedCache[ 807] ?? DecodeAndCache( 807, 7329, 0);
public static string GetString808() => DecodedCache[ 808] ?? DecodeAndCache( 808, 7329, 0);
public static string GetString809() => DecodedCache[ 809] ?? DecodeAndCache( 809, 7329, 0);
public static string GetString810() => DecodedCache[ 810] ?? DecodeAndCache( 810, 7329, 0);
public static string GetString811() => DecodedCache[ 811] ?? DecodeAndCache( 811, 7329, 0);
public static string GetString812() => DecodedCache[ 812] ?? DecodeAndCache( 812, 7329, 0);
public static string GetString813() => DecodedCache[ 813] ?? DecodeAndCache( 813, 7329, 0);
public static string GetString814() => DecodedCache[ 814] ?? DecodeAndCache( 814, 7329, 0);
public static string GetString815() => DecodedCache[ 815] ?? DecodeAndCache( 815, 7329, 0);
public static string GetString816() => DecodedCache[ 816] ?? DecodeAndCache( 816, 7329, 0);
public static string GetString817() => DecodedCache[ 817] ?? DecodeAndCache( 817, 7329, 0);
public static string GetString818() => DecodedCache[ 818] ?? DecodeAndCache( 818, 7329, 0);
public static string GetString819() => DecodedCache[ 819] ?? DecodeAndCache( 819, 7329, 0);
public static string GetString851() => DecodedCache[ 851] ?? DecodeAndCache( 851, 7329, 0);
public static string GetString852() => DecodedCache[ 852] ?? DecodeAndCache( 852, 7329, 0);
public static string GetString853() => DecodedCache[ 853] ?? DecodeAndCache( 853, 7329, 0);
public static string GetString881() => DecodedCache[ 881] ?? DecodeAndCache( 881, 7329, 0);
public static string GetString882() => DecodedCache[ 882] ?? DecodeAndCache( 882, 7329, 0);
public static string GetString883() => DecodedCache[ 883] ?? DecodeAndCache( 883, 7329, 0);
public static string GetString966() => DecodedCache[ 966] ?? DecodeAndCache( 966, 7329, 0);
}
}

/*
 * Serves a fixed set of strings from one shared UTF-8 byte buffer, decoding each string the first
 * time it is asked for and keeping the result for later calls. Each numbered getter reads its own
 * slot in StringCache. When that slot is still null, the getter calls DecodeString with its slot
 * index, a byte offset and a byte length into EncodedBytes. DecodeString turns that byte range
 * into a string, stores it in the slot and returns it, so repeat calls return the stored string
 * without decoding again. Both static arrays are shared by all getters and must be assigned before
 * the first call: StringCache needs at least 375 slots, and EncodedBytes needs at least 8847 bytes
 * for the last range to fit.
 */
using System.Runtime.InteropServices;

namespace App.Resources
{
	[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
	internal partial class StringTable
	{
		/// <summary>
		/// Holds the UTF-8 bytes of all entries laid end to end. The getters address it only by
		/// offset and length, so entries carry no separators or length prefixes. The ranges used
		/// below run from byte 0 to byte 8847 with no gaps and no overlaps. Changing the byte
		/// length of one entry therefore shifts the offset of every entry after it, and each of
		/// those getters must be updated. Replacing this array does not clear StringCache, so any
		/// entry already decoded keeps its old text.
		/// </summary>
		internal static byte[] EncodedBytes;
		/// <summary>
		/// Has one slot per getter, indexed by the number in the getter's name; a null slot means
		/// the entry has not been decoded yet. Slots 0 through 374 are read, so the array needs a
		/// length of at least 375. Otherwise the first getter whose index lies past the end throws
		/// IndexOutOfRangeException. Assigning a fresh array of nulls makes every getter decode
		/// again on its next call.
		/// </summary>
		internal static string[] StringCache;
		/// <summary>
		/// Decodes length bytes starting at offset, writes the string into slot index and returns
		/// it. This lets a getter fill its cache and produce its result in one expression. Nothing
		/// here links index to the byte range: the calling getter chooses both, and the pairing
		/// written into each getter is what keeps a slot and its text matched.
		/// </summary>
		private static string DecodeString(int index, int offset, int length)
		{
			// Encoding.UTF8.GetString throws ArgumentNullException when EncodedBytes is null, and
			// ArgumentOutOfRangeException when offset plus length runs past the end of the array.
			// Bytes that are not valid UTF-8 are replaced with U+FFFD instead of raising an error,
			// because Encoding.UTF8 uses a replacement fallback. Length counts bytes, not
			// characters: a character that takes two to four bytes in UTF-8 yields a string
			// shorter than length.
			string value = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, length);
			// The string is stored before it is returned, so the next call to the same getter
			// finds a non-null slot and skips decoding. There is no lock. Two threads that miss
			// the same slot at the same moment each decode and each write an equal string, and the
			// later write replaces the earlier one.
			StringCache[index] = value;
			return value;
		}
		/// <summary>
		/// Shows the pattern every getter below repeats, with only the three numbers changing: read
		/// the slot, and only on null fall through to DecodeString. Entry 0 covers bytes 0 to 31,
		/// 32 bytes in all.
		/// </summary>
		public static string GetString0()
		{
			// The ?? operator evaluates DecodeString only when the slot is null, so a filled slot
			// costs a single array read. A null StringCache throws NullReferenceException here,
			// before EncodedBytes is touched.
			return StringCache[0] ?? DecodeString(0, 0, 32);
		}
		public static string GetString1()
		{
			// Offset 32 is where entry 0 ends (0 + 32). With 114 bytes this entry ends at 146,
			// exactly where GetString2 starts.
			return StringCache[1] ?? DecodeString(1, 32, 114);
		}
		public static string GetString2()
		{
			// The offset 146 is the sum of the two lengths before it, 32 + 114. Taking 101 bytes
			// from there moves the running offset to 247.
			return StringCache[2] ?? DecodeString(2, 146, 101);
		}
		public static string GetString3()
		{
			return StringCache[3] ?? DecodeString(3, 247, 38);
		}
		public static string GetString4()
		{
			// This range ends at 285 + 13 = 298, the offset that both of the next two getters use.
			return StringCache[4] ?? DecodeString(4, 285, 13);
		}
		public static string GetString5()
		{
			// Length 0 makes GetString return an empty string. Because that string is not null, it
			// is cached like any other entry, and later calls do not decode again. Since this
			// range takes no bytes, GetString6 starts at the same offset, 298.
			return StringCache[5] ?? DecodeString(5, 298, 0);
		}
		public static string GetString6()
		{
			// Shares offset 298 with the empty entry 5 and reads 61 bytes, ending at 359.
			return StringCache[6] ?? DecodeString(6, 298, 61);
		}
		public static string GetString7()
		{
			return StringCache[7] ?? DecodeString(7, 359, 7);
		}
		public static string GetString8()
		{
			return StringCache[8] ?? DecodeString(8, 366, 11);
		}
		public static string GetString9()
		{
			// Bytes 377 to 425 inclusive; 377 + 49 = 426, the start of GetString10.
			return StringCache[9] ?? DecodeString(9, 377, 49);
		}
		public static string GetString10()
		{
			return StringCache[10] ?? DecodeString(10, 426, 2);
		}
		public static string GetString11()
		{
			// A one-byte range decodes to a single character only when that byte lies in the
			// single-byte UTF-8 range; any other value becomes U+FFFD.
			return StringCache[11] ?? DecodeString(11, 428, 1);
		}
		public static string GetString12()
		{
			return StringCache[12] ?? DecodeString(12, 429, 67);
		}
		public static string GetString13()
		{
			return StringCache[13] ?? DecodeString(13, 496, 14);
		}
		public static string GetString14()
		{
			return StringCache[14] ?? DecodeString(14, 510, 20);
		}
		public static string GetString15()
		{
			return StringCache[15] ?? DecodeString(15, 530, 14);
		}
		public static string GetString16()
		{
			return StringCache[16] ?? DecodeString(16, 544, 2);
		}
		public static string GetString17()
		{
			// At 83 bytes, this range runs from 546 to 629, where GetString18 picks up.
			return StringCache[17] ?? DecodeString(17, 546, 83);
		}
		public static string GetString18()
		{
			return StringCache[18] ?? DecodeString(18, 629, 25);
		}
		public static string GetString19()
		{
			return StringCache[19] ?? DecodeString(19, 654, 37);
		}
		public static string GetString20()
		{
			// The first call decodes 44 bytes at 691. Later calls return the stored instance, so
			// after the first call, callers that compare by reference see the same object.
			return StringCache[20] ?? DecodeString(20, 691, 44);
		}
		public static string GetString21()
		{
			return StringCache[21] ?? DecodeString(21, 735, 1);
		}
		public static string GetString22()
		{
			return StringCache[22] ?? DecodeString(22, 736, 41);
		}
		public static string GetString23()
		{
			return StringCache[23] ?? DecodeString(23, 777, 20);
		}
		public static string GetString24()
		{
			return StringCache[24] ?? DecodeString(24, 797, 19);
		}
		public static string GetString25()
		{
			return StringCache[25] ?? DecodeString(25, 816, 7);
		}
		public static string GetString26()
		{
			return StringCache[26] ?? DecodeString(26, 823, 4);
		}
		public static string GetString27()
		{
			return StringCache[27] ?? DecodeString(27, 827, 37);
		}
		public static string GetString28()
		{
			return StringCache[28] ?? DecodeString(28, 864, 15);
		}
		public static string GetString29()
		{
			return StringCache[29] ?? DecodeString(29, 879, 14);
		}
		public static string GetString30()
		{
			return StringCache[30] ?? DecodeString(30, 893, 15);
		}
		public static string GetString31()
		{
			return StringCache[31] ?? DecodeString(31, 908, 5);
		}
		public static string GetString32()
		{
			return StringCache[32] ?? DecodeString(32, 913, 14);
		}
		public static string GetString33()
		{
			return StringCache[33] ?? DecodeString(33, 927, 29);
		}
		public static string GetString34()
		{
			return StringCache[34] ?? DecodeString(34, 956, 31);
		}
		public static string GetString35()
		{
			return StringCache[35] ?? DecodeString(35, 987, 1);
		}
		public static string GetString36()
		{
			return StringCache[36] ?? DecodeString(36, 988, 30);
		}
		public static string GetString37()
		{
			// Ends at 1018 + 31 = 1049, the start of the run of equal-length entries that follows.
			return StringCache[37] ?? DecodeString(37, 1018, 31);
		}
		public static string GetString38()
		{
			// Entries 38 through 41 are each 54 bytes, so their offsets step by 54: 1049, 1103,
			// 1157, 1211. Equal lengths say nothing about equal text, since each range is decoded
			// on its own.
			return StringCache[38] ?? DecodeString(38, 1049, 54);
		}
		public static string GetString39()
		{
			return StringCache[39] ?? DecodeString(39, 1103, 54);
		}
		public static string GetString40()
		{
			return StringCache[40] ?? DecodeString(40, 1157, 54);
		}
		public static string GetString41()
		{
			return StringCache[41] ?? DecodeString(41, 1211, 54);
		}
		public static string GetString42()
		{
			// A three-byte range from 1265; it ends at 1268, which breaks the 54-byte run before
			// entries 44 and 45 resume it.
			return StringCache[42] ?? DecodeString(42, 1265, 3);
		}
		public static string GetString43()
		{
			return StringCache[43] ?? DecodeString(43, 1268, 25);
		}
		public static string GetString44()
		{
			return StringCache[44] ?? DecodeString(44, 1293, 54);
		}
		public static string GetString45()
		{
			return StringCache[45] ?? DecodeString(45, 1347, 54);
		}
		public static string GetString46()
		{
			// Entries 46 through 50 are each 23 bytes, at offsets 1401, 1424, 1447, 1470 and 1493.
			// Entry 51 then switches to 29 bytes at 1516.
			return StringCache[46] ?? DecodeString(46, 1401, 23);
		}
		public static string GetString47()
		{
			return StringCache[47] ?? DecodeString(47, 1424, 23);
		}
		public static string GetString48()
		{
			return StringCache[48] ?? DecodeString(48, 1447, 23);
		}
		public static string GetString49()
		{
			return StringCache[49] ?? DecodeString(49, 1470, 23);
		}
		public static string GetString50()
		{
			return StringCache[50] ?? DecodeString(50, 1493, 23);
		}
		public static string GetString51()
		{
			return StringCache[51] ?? DecodeString(51, 1516, 29);
		}
		public static string GetString52()
		{
			return StringCache[52] ?? DecodeString(52, 1545, 23);
		}
		public static string GetString53()
		{
			return StringCache[53] ?? DecodeString(53, 1568, 23);
		}
		public static string GetString54()
		{
			// Covers 84 bytes, from 1591 up to 1675.
			return StringCache[54] ?? DecodeString(54, 1591, 84);
		}
		public static string GetString55()
		{
			return StringCache[55] ?? DecodeString(55, 1675, 40);
		}
		public static string GetString56()
		{
			return StringCache[56] ?? DecodeString(56, 1715, 31);
		}
		public static string GetString57()
		{
			return StringCache[57] ?? DecodeString(57, 1746, 3);
		}
		public static string GetString58()
		{
			return StringCache[58] ?? DecodeString(58, 1749, 6);
		}
		public static string GetString59()
		{
			return StringCache[59] ?? DecodeString(59, 1755, 5);
		}
		public static string GetString60()
		{
			return StringCache[60] ?? DecodeString(60, 1760, 56);
		}
		public static string GetString61()
		{
			return StringCache[61] ?? DecodeString(61, 1816, 41);
		}
		public static string GetString62()
		{
			return StringCache[62] ?? DecodeString(62, 1857, 56);
		}
		public static string GetString63()
		{
			return StringCache[63] ?? DecodeString(63, 1913, 26);
		}
		public static string GetString64()
		{
			return StringCache[64] ?? DecodeString(64, 1939, 9);
		}
		public static string GetString65()
		{
			return StringCache[65] ?? DecodeString(65, 1948, 18);
		}
		public static string GetString66()
		{
			return StringCache[66] ?? DecodeString(66, 1966, 33);
		}
		public static string GetString67()
		{
			return StringCache[67] ?? DecodeString(67, 1999, 36);
		}
		public static string GetString68()
		{
			return StringCache[68] ?? DecodeString(68, 2035, 4);
		}
		public static string GetString69()
		{
			return StringCache[69] ?? DecodeString(69, 2039, 45);
		}
		public static string GetString70()
		{
			return StringCache[70] ?? DecodeString(70, 2084, 25);
		}
		public static string GetString71()
		{
			return StringCache[71] ?? DecodeString(71, 2109, 29);
		}
		public static string GetString72()
		{
			return StringCache[72] ?? DecodeString(72, 2138, 6);
		}
		public static string GetString73()
		{
			return StringCache[73] ?? DecodeString(73, 2144, 13);
		}
		public static string GetString74()
		{
			return StringCache[74] ?? DecodeString(74, 2157, 14);
		}
		public static string GetString75()
		{
			return StringCache[75] ?? DecodeString(75, 2171, 7);
		}
		public static string GetString76()
		{
			return StringCache[76] ?? DecodeString(76, 2178, 6);
		}
		public static string GetString77()
		{
			return StringCache[77] ?? DecodeString(77, 2184, 9);
		}
		public static string GetString78()
		{
			return StringCache[78] ?? DecodeString(78, 2193, 16);
		}
		public static string GetString79()
		{
			return StringCache[79] ?? DecodeString(79, 2209, 50);
		}
		public static string GetString80()
		{
			return StringCache[80] ?? DecodeString(80, 2259, 4);
		}
		public static string GetString81()
		{
			return StringCache[81] ?? DecodeString(81, 2263, 13);
		}
		public static string GetString82()
		{
			return StringCache[82] ?? DecodeString(82, 2276, 50);
		}
		public static string GetString83()
		{
			return StringCache[83] ?? DecodeString(83, 2326, 40);
		}
		public static string GetString84()
		{
			return StringCache[84] ?? DecodeString(84, 2366, 3);
		}
		public static string GetString85()
		{
			return StringCache[85] ?? DecodeString(85, 2369, 20);
		}
		public static string GetString86()
		{
			return StringCache[86] ?? DecodeString(86, 2389, 13);
		}
		public static string GetString87()
		{
			return StringCache[87] ?? DecodeString(87, 2402, 27);
		}
		public static string GetString88()
		{
			return StringCache[88] ?? DecodeString(88, 2429, 4);
		}
		public static string GetString89()
		{
			return StringCache[89] ?? DecodeString(89, 2433, 15);
		}
		public static string GetString90()
		{
			return StringCache[90] ?? DecodeString(90, 2448, 50);
		}
		public static string GetString91()
		{
			return StringCache[91] ?? DecodeString(91, 2498, 6);
		}
		public static string GetString92()
		{
			return StringCache[92] ?? DecodeString(92, 2504, 50);
		}
		public static string GetString93()
		{
			return StringCache[93] ?? DecodeString(93, 2554, 1);
		}
		public static string GetString94()
		{
			return StringCache[94] ?? DecodeString(94, 2555, 1);
		}
		public static string GetString95()
		{
			return StringCache[95] ?? DecodeString(95, 2556, 7);
		}
		public static string GetString96()
		{
			return StringCache[96] ?? DecodeString(96, 2563, 41);
		}
		public static string GetString97()
		{
			return StringCache[97] ?? DecodeString(97, 2604, 11);
		}
		public static string GetString98()
		{
			return StringCache[98] ?? DecodeString(98, 2615, 4);
		}
		public static string GetString99()
		{
			return StringCache[99] ?? DecodeString(99, 2619, 2);
		}
		public static string GetString100()
		{
			// Index 100 is the 101st slot, so this call alone needs StringCache to hold at least
			// 101 elements. Its 13 bytes end at 2634.
			return StringCache[100] ?? DecodeString(100, 2621, 13);
		}
		public static string GetString101()
		{
			return StringCache[101] ?? DecodeString(101, 2634, 3);
		}
		public static string GetString102()
		{
			return StringCache[102] ?? DecodeString(102, 2637, 10);
		}
		public static string GetString103()
		{
			return StringCache[103] ?? DecodeString(103, 2647, 10);
		}
		public static string GetString104()
		{
			return StringCache[104] ?? DecodeString(104, 2657, 14);
		}
		public static string GetString105()
		{
			return StringCache[105] ?? DecodeString(105, 2671, 2);
		}
		public static string GetString106()
		{
			return StringCache[106] ?? DecodeString(106, 2673, 9);
		}
		public static string GetString107()
		{
			return StringCache[107] ?? DecodeString(107, 2682, 2);
		}
		public static string GetString108()
		{
			return StringCache[108] ?? DecodeString(108, 2684, 2);
		}
		public static string GetString109()
		{
			return StringCache[109] ?? DecodeString(109, 2686, 8);
		}
		public static string GetString110()
		{
			return StringCache[110] ?? DecodeString(110, 2694, 14);
		}
		public static string GetString111()
		{
			return StringCache[111] ?? DecodeString(111, 2708, 11);
		}
		public static string GetString112()
		{
			return StringCache[112] ?? DecodeString(112, 2719, 6);
		}
		public static string GetString113()
		{
			return StringCache[113] ?? DecodeString(113, 2725, 8);
		}
		public static string GetString114()
		{
			return StringCache[114] ?? DecodeString(114, 2733, 6);
		}
		public static string GetString115()
		{
			return StringCache[115] ?? DecodeString(115, 2739, 9);
		}
		public static string GetString116()
		{
			return StringCache[116] ?? DecodeString(116, 2748, 4);
		}
		public static string GetString117()
		{
			return StringCache[117] ?? DecodeString(117, 2752, 18);
		}
		public static string GetString118()
		{
			return StringCache[118] ?? DecodeString(118, 2770, 4);
		}
		public static string GetString119()
		{
			return StringCache[119] ?? DecodeString(119, 2774, 20);
		}
		public static string GetString120()
		{
			return StringCache[120] ?? DecodeString(120, 2794, 12);
		}
		public static string GetString121()
		{
			return StringCache[121] ?? DecodeString(121, 2806, 15);
		}
		public static string GetString122()
		{
			return StringCache[122] ?? DecodeString(122, 2821, 22);
		}
		public static string GetString123()
		{
			return StringCache[123] ?? DecodeString(123, 2843, 23);
		}
		public static string GetString124()
		{
			// Entries 122 to 125 grow by one byte each, 22, 23, 24 and 25, and their offsets
			// follow: 2821 + 22 = 2843, 2843 + 23 = 2866, 2866 + 24 = 2890.
			return StringCache[124] ?? DecodeString(124, 2866, 24);
		}
		public static string GetString125()
		{
			return StringCache[125] ?? DecodeString(125, 2890, 25);
		}
		public static string GetString126()
		{
			return StringCache[126] ?? DecodeString(126, 2915, 25);
		}
		public static string GetString127()
		{
			return StringCache[127] ?? DecodeString(127, 2940, 17);
		}
		public static string GetString128()
		{
			return StringCache[128] ?? DecodeString(128, 2957, 18);
		}
		public static string GetString129()
		{
			return StringCache[129] ?? DecodeString(129, 2975, 18);
		}
		public static string GetString130()
		{
			return StringCache[130] ?? DecodeString(130, 2993, 18);
		}
		public static string GetString131()
		{
			return StringCache[131] ?? DecodeString(131, 3011, 2);
		}
		public static string GetString132()
		{
			return StringCache[132] ?? DecodeString(132, 3013, 13);
		}
		public static string GetString133()
		{
			return StringCache[133] ?? DecodeString(133, 3026, 37);
		}
		public static string GetString134()
		{
			return StringCache[134] ?? DecodeString(134, 3063, 8);
		}
		public static string GetString135()
		{
			return StringCache[135] ?? DecodeString(135, 3071, 23);
		}
		public static string GetString136()
		{
			return StringCache[136] ?? DecodeString(136, 3094, 11);
		}
		public static string GetString137()
		{
			return StringCache[137] ?? DecodeString(137, 3105, 10);
		}
		public static string GetString138()
		{
			return StringCache[138] ?? DecodeString(138, 3115, 15);
		}
		public static string GetString139()
		{
			return StringCache[139] ?? DecodeString(139, 3130, 2);
		}
		public static string GetString140()
		{
			return StringCache[140] ?? DecodeString(140, 3132, 19);
		}
		public static string GetString141()
		{
			return StringCache[141] ?? DecodeString(141, 3151, 13);
		}
		public static string GetString142()
		{
			return StringCache[142] ?? DecodeString(142, 3164, 8);
		}
		public static string GetString143()
		{
			// A 93-byte range from 3172 to 3265. The two getters after it also take long ranges,
			// 91 and 70 bytes.
			return StringCache[143] ?? DecodeString(143, 3172, 93);
		}
		public static string GetString144()
		{
			return StringCache[144] ?? DecodeString(144, 3265, 91);
		}
		public static string GetString145()
		{
			return StringCache[145] ?? DecodeString(145, 3356, 70);
		}
		public static string GetString146()
		{
			return StringCache[146] ?? DecodeString(146, 3426, 14);
		}
		public static string GetString147()
		{
			return StringCache[147] ?? DecodeString(147, 3440, 3);
		}
		public static string GetString148()
		{
			return StringCache[148] ?? DecodeString(148, 3443, 13);
		}
		public static string GetString149()
		{
			return StringCache[149] ?? DecodeString(149, 3456, 47);
		}
		public static string GetString150()
		{
			return StringCache[150] ?? DecodeString(150, 3503, 33);
		}
		public static string GetString151()
		{
			// Its 88 bytes run from 3536 to 3624, the offset GetString152 uses.
			return StringCache[151] ?? DecodeString(151, 3536, 88);
		}
		public static string GetString152()
		{
			return StringCache[152] ?? DecodeString(152, 3624, 40);
		}
		public static string GetString153()
		{
			return StringCache[153] ?? DecodeString(153, 3664, 5);
		}
		public static string GetString154()
		{
			return StringCache[154] ?? DecodeString(154, 3669, 6);
		}
		public static string GetString155()
		{
			return StringCache[155] ?? DecodeString(155, 3675, 13);
		}
		public static string GetString156()
		{
			return StringCache[156] ?? DecodeString(156, 3688, 11);
		}
		public static string GetString157()
		{
			return StringCache[157] ?? DecodeString(157, 3699, 53);
		}
		public static string GetString158()
		{
			return StringCache[158] ?? DecodeString(158, 3752, 25);
		}
		public static string GetString159()
		{
			return StringCache[159] ?? DecodeString(159, 3777, 27);
		}
		public static string GetString160()
		{
			return StringCache[160] ?? DecodeString(160, 3804, 35);
		}
		public static string GetString161()
		{
			return StringCache[161] ?? DecodeString(161, 3839, 23);
		}
		public static string GetString162()
		{
			return StringCache[162] ?? DecodeString(162, 3862, 16);
		}
		public static string GetString163()
		{
			return StringCache[163] ?? DecodeString(163, 3878, 10);
		}
		public static string GetString164()
		{
			return StringCache[164] ?? DecodeString(164, 3888, 12);
		}
		public static string GetString165()
		{
			return StringCache[165] ?? DecodeString(165, 3900, 12);
		}
		public static string GetString166()
		{
			return StringCache[166] ?? DecodeString(166, 3912, 1);
		}
		public static string GetString167()
		{
			return StringCache[167] ?? DecodeString(167, 3913, 36);
		}
		public static string GetString168()
		{
			return StringCache[168] ?? DecodeString(168, 3949, 18);
		}
		public static string GetString169()
		{
			return StringCache[169] ?? DecodeString(169, 3967, 27);
		}
		public static string GetString170()
		{
			return StringCache[170] ?? DecodeString(170, 3994, 7);
		}
		public static string GetString171()
		{
			return StringCache[171] ?? DecodeString(171, 4001, 50);
		}
		public static string GetString172()
		{
			return StringCache[172] ?? DecodeString(172, 4051, 10);
		}
		public static string GetString173()
		{
			return StringCache[173] ?? DecodeString(173, 4061, 50);
		}
		public static string GetString174()
		{
			return StringCache[174] ?? DecodeString(174, 4111, 34);
		}
		public static string GetString175()
		{
			return StringCache[175] ?? DecodeString(175, 4145, 20);
		}
		public static string GetString176()
		{
			return StringCache[176] ?? DecodeString(176, 4165, 14);
		}
		public static string GetString177()
		{
			return StringCache[177] ?? DecodeString(177, 4179, 47);
		}
		public static string GetString178()
		{
			return StringCache[178] ?? DecodeString(178, 4226, 13);
		}
		public static string GetString179()
		{
			return StringCache[179] ?? DecodeString(179, 4239, 22);
		}
		public static string GetString180()
		{
			return StringCache[180] ?? DecodeString(180, 4261, 77);
		}
		public static string GetString181()
		{
			return StringCache[181] ?? DecodeString(181, 4338, 7);
		}
		public static string GetString182()
		{
			return StringCache[182] ?? DecodeString(182, 4345, 21);
		}
		public static string GetString183()
		{
			return StringCache[183] ?? DecodeString(183, 4366, 22);
		}
		public static string GetString184()
		{
			return StringCache[184] ?? DecodeString(184, 4388, 40);
		}
		public static string GetString185()
		{
			return StringCache[185] ?? DecodeString(185, 4428, 8);
		}
		public static string GetString186()
		{
			return StringCache[186] ?? DecodeString(186, 4436, 25);
		}
		public static string GetString187()
		{
			return StringCache[187] ?? DecodeString(187, 4461, 20);
		}
		public static string GetString188()
		{
			return StringCache[188] ?? DecodeString(188, 4481, 65);
		}
		public static string GetString189()
		{
			return StringCache[189] ?? DecodeString(189, 4546, 5);
		}
		public static string GetString190()
		{
			return StringCache[190] ?? DecodeString(190, 4551, 15);
		}
		public static string GetString191()
		{
			return StringCache[191] ?? DecodeString(191, 4566, 9);
		}
		public static string GetString192()
		{
			return StringCache[192] ?? DecodeString(192, 4575, 2);
		}
		public static string GetString193()
		{
			return StringCache[193] ?? DecodeString(193, 4577, 68);
		}
		public static string GetString194()
		{
			// At 109 bytes, this is one of three ranges over 100 bytes, the others being entries 1
			// and 2. It spans 4645 to 4754.
			return StringCache[194] ?? DecodeString(194, 4645, 109);
		}
		public static string GetString195()
		{
			return StringCache[195] ?? DecodeString(195, 4754, 25);
		}
		public static string GetString196()
		{
			return StringCache[196] ?? DecodeString(196, 4779, 62);
		}
		public static string GetString197()
		{
			return StringCache[197] ?? DecodeString(197, 4841, 8);
		}
		public static string GetString198()
		{
			return StringCache[198] ?? DecodeString(198, 4849, 62);
		}
		public static string GetString199()
		{
			return StringCache[199] ?? DecodeString(199, 4911, 10);
		}
		public static string GetString200()
		{
			return StringCache[200] ?? DecodeString(200, 4921, 60);
		}
		public static string GetString201()
		{
			return StringCache[201] ?? DecodeString(201, 4981, 14);
		}
		public static string GetString202()
		{
			return StringCache[202] ?? DecodeString(202, 4995, 57);
		}
		public static string GetString203()
		{
			return StringCache[203] ?? DecodeString(203, 5052, 9);
		}
		public static string GetString204()
		{
			return StringCache[204] ?? DecodeString(204, 5061, 6);
		}
		public static string GetString205()
		{
			return StringCache[205] ?? DecodeString(205, 5067, 9);
		}
		public static string GetString206()
		{
			return StringCache[206] ?? DecodeString(206, 5076, 6);
		}
		public static string GetString207()
		{
			return StringCache[207] ?? DecodeString(207, 5082, 5);
		}
		public static string GetString208()
		{
			return StringCache[208] ?? DecodeString(208, 5087, 6);
		}
		public static string GetString209()
		{
			return StringCache[209] ?? DecodeString(209, 5093, 3);
		}
		public static string GetString210()
		{
			return StringCache[210] ?? DecodeString(210, 5096, 7);
		}
		public static string GetString211()
		{
			// Entries 211 through 215 are single bytes at 5103, 5104, 5105, 5106 and 5107. Each
			// one still takes its own slot and its own decode on first use.
			return StringCache[211] ?? DecodeString(211, 5103, 1);
		}
		public static string GetString212()
		{
			return StringCache[212] ?? DecodeString(212, 5104, 1);
		}
		public static string GetString213()
		{
			return StringCache[213] ?? DecodeString(213, 5105, 1);
		}
		public static string GetString214()
		{
			return StringCache[214] ?? DecodeString(214, 5106, 1);
		}
		public static string GetString215()
		{
			return StringCache[215] ?? DecodeString(215, 5107, 1);
		}
		public static string GetString216()
		{
			return StringCache[216] ?? DecodeString(216, 5108, 2);
		}
		public static string GetString217()
		{
			return StringCache[217] ?? DecodeString(217, 5110, 2);
		}
		public static string GetString218()
		{
			return StringCache[218] ?? DecodeString(218, 5112, 3);
		}
		public static string GetString219()
		{
			return StringCache[219] ?? DecodeString(219, 5115, 4);
		}
		public static string GetString220()
		{
			return StringCache[220] ?? DecodeString(220, 5119, 1);
		}
		public static string GetString221()
		{
			// Starts at 5120, right after the one-byte entry 220 at 5119, and reads 48 bytes, up
			// to 5168.
			return StringCache[221] ?? DecodeString(221, 5120, 48);
		}
		public static string GetString222()
		{
			return StringCache[222] ?? DecodeString(222, 5168, 2);
		}
		public static string GetString223()
		{
			return StringCache[223] ?? DecodeString(223, 5170, 3);
		}
		public static string GetString224()
		{
			return StringCache[224] ?? DecodeString(224, 5173, 3);
		}
		public static string GetString225()
		{
			return StringCache[225] ?? DecodeString(225, 5176, 7);
		}
		public static string GetString226()
		{
			return StringCache[226] ?? DecodeString(226, 5183, 3);
		}
		public static string GetString227()
		{
			// Entries 227 and 228 are both 60 bytes, at 5186 and 5246. The second starts where the
			// first ends, 5186 + 60.
			return StringCache[227] ?? DecodeString(227, 5186, 60);
		}
		public static string GetString228()
		{
			return StringCache[228] ?? DecodeString(228, 5246, 60);
		}
		public static string GetString229()
		{
			return StringCache[229] ?? DecodeString(229, 5306, 17);
		}
		public static string GetString230()
		{
			return StringCache[230] ?? DecodeString(230, 5323, 18);
		}
		public static string GetString231()
		{
			return StringCache[231] ?? DecodeString(231, 5341, 46);
		}
		public static string GetString232()
		{
			return StringCache[232] ?? DecodeString(232, 5387, 19);
		}
		public static string GetString233()
		{
			return StringCache[233] ?? DecodeString(233, 5406, 19);
		}
		public static string GetString234()
		{
			return StringCache[234] ?? DecodeString(234, 5425, 1);
		}
		public static string GetString235()
		{
			return StringCache[235] ?? DecodeString(235, 5426, 63);
		}
		public static string GetString236()
		{
			return StringCache[236] ?? DecodeString(236, 5489, 72);
		}
		public static string GetString237()
		{
			return StringCache[237] ?? DecodeString(237, 5561, 31);
		}
		public static string GetString238()
		{
			return StringCache[238] ?? DecodeString(238, 5592, 5);
		}
		public static string GetString239()
		{
			return StringCache[239] ?? DecodeString(239, 5597, 8);
		}
		public static string GetString240()
		{
			return StringCache[240] ?? DecodeString(240, 5605, 27);
		}
		public static string GetString241()
		{
			return StringCache[241] ?? DecodeString(241, 5632, 10);
		}
		public static string GetString242()
		{
			return StringCache[242] ?? DecodeString(242, 5642, 20);
		}
		public static string GetString243()
		{
			return StringCache[243] ?? DecodeString(243, 5662, 41);
		}
		public static string GetString244()
		{
			return StringCache[244] ?? DecodeString(244, 5703, 30);
		}
		public static string GetString245()
		{
			return StringCache[245] ?? DecodeString(245, 5733, 12);
		}
		public static string GetString246()
		{
			return StringCache[246] ?? DecodeString(246, 5745, 1);
		}
		public static string GetString247()
		{
			return StringCache[247] ?? DecodeString(247, 5746, 57);
		}
		public static string GetString248()
		{
			return StringCache[248] ?? DecodeString(248, 5803, 20);
		}
		public static string GetString249()
		{
			return StringCache[249] ?? DecodeString(249, 5823, 41);
		}
		public static string GetString250()
		{
			return StringCache[250] ?? DecodeString(250, 5864, 18);
		}
		public static string GetString251()
		{
			return StringCache[251] ?? DecodeString(251, 5882, 47);
		}
		public static string GetString252()
		{
			return StringCache[252] ?? DecodeString(252, 5929, 9);
		}
		public static string GetString253()
		{
			return StringCache[253] ?? DecodeString(253, 5938, 23);
		}
		public static string GetString254()
		{
			return StringCache[254] ?? DecodeString(254, 5961, 28);
		}
		public static string GetString255()
		{
			return StringCache[255] ?? DecodeString(255, 5989, 29);
		}
		public static string GetString256()
		{
			return StringCache[256] ?? DecodeString(256, 6018, 12);
		}
		public static string GetString257()
		{
			return StringCache[257] ?? DecodeString(257, 6030, 4);
		}
		public static string GetString258()
		{
			return StringCache[258] ?? DecodeString(258, 6034, 28);
		}
		public static string GetString259()
		{
			return StringCache[259] ?? DecodeString(259, 6062, 20);
		}
		public static string GetString260()
		{
			return StringCache[260] ?? DecodeString(260, 6082, 3);
		}
		public static string GetString261()
		{
			return StringCache[261] ?? DecodeString(261, 6085, 3);
		}
		public static string GetString262()
		{
			// A 72-byte range, 6088 + 72 = 6160. Entry 236 has the same length at 5489.
			return StringCache[262] ?? DecodeString(262, 6088, 72);
		}
		public static string GetString263()
		{
			return StringCache[263] ?? DecodeString(263, 6160, 27);
		}
		public static string GetString264()
		{
			return StringCache[264] ?? DecodeString(264, 6187, 37);
		}
		public static string GetString265()
		{
			return StringCache[265] ?? DecodeString(265, 6224, 29);
		}
		public static string GetString266()
		{
			return StringCache[266] ?? DecodeString(266, 6253, 16);
		}
		public static string GetString267()
		{
			return StringCache[267] ?? DecodeString(267, 6269, 24);
		}
		public static string GetString268()
		{
			return StringCache[268] ?? DecodeString(268, 6293, 36);
		}
		public static string GetString269()
		{
			return StringCache[269] ?? DecodeString(269, 6329, 18);
		}
		public static string GetString270()
		{
			return StringCache[270] ?? DecodeString(270, 6347, 36);
		}
		public static string GetString271()
		{
			return StringCache[271] ?? DecodeString(271, 6383, 13);
		}
		public static string GetString272()
		{
			return StringCache[272] ?? DecodeString(272, 6396, 18);
		}
		public static string GetString273()
		{
			return StringCache[273] ?? DecodeString(273, 6414, 14);
		}
		public static string GetString274()
		{
			return StringCache[274] ?? DecodeString(274, 6428, 51);
		}
		public static string GetString275()
		{
			return StringCache[275] ?? DecodeString(275, 6479, 45);
		}
		public static string GetString276()
		{
			return StringCache[276] ?? DecodeString(276, 6524, 61);
		}
		public static string GetString277()
		{
			return StringCache[277] ?? DecodeString(277, 6585, 19);
		}
		public static string GetString278()
		{
			return StringCache[278] ?? DecodeString(278, 6604, 20);
		}
		public static string GetString279()
		{
			return StringCache[279] ?? DecodeString(279, 6624, 30);
		}
		public static string GetString280()
		{
			return StringCache[280] ?? DecodeString(280, 6654, 20);
		}
		public static string GetString281()
		{
			return StringCache[281] ?? DecodeString(281, 6674, 34);
		}
		public static string GetString282()
		{
			return StringCache[282] ?? DecodeString(282, 6708, 17);
		}
		public static string GetString283()
		{
			return StringCache[283] ?? DecodeString(283, 6725, 21);
		}
		public static string GetString284()
		{
			// Reads 67 bytes from 6746, ending at 6813.
			return StringCache[284] ?? DecodeString(284, 6746, 67);
		}
		public static string GetString285()
		{
			return StringCache[285] ?? DecodeString(285, 6813, 31);
		}
		public static string GetString286()
		{
			return StringCache[286] ?? DecodeString(286, 6844, 22);
		}
		public static string GetString287()
		{
			return StringCache[287] ?? DecodeString(287, 6866, 47);
		}
		public static string GetString288()
		{
			return StringCache[288] ?? DecodeString(288, 6913, 47);
		}
		public static string GetString289()
		{
			return StringCache[289] ?? DecodeString(289, 6960, 56);
		}
		public static string GetString290()
		{
			return StringCache[290] ?? DecodeString(290, 7016, 31);
		}
		public static string GetString291()
		{
			return StringCache[291] ?? DecodeString(291, 7047, 17);
		}
		public static string GetString292()
		{
			return StringCache[292] ?? DecodeString(292, 7064, 31);
		}
		public static string GetString293()
		{
			return StringCache[293] ?? DecodeString(293, 7095, 22);
		}
		public static string GetString294()
		{
			return StringCache[294] ?? DecodeString(294, 7117, 22);
		}
		public static string GetString295()
		{
			return StringCache[295] ?? DecodeString(295, 7139, 7);
		}
		public static string GetString296()
		{
			return StringCache[296] ?? DecodeString(296, 7146, 15);
		}
		public static string GetString297()
		{
			// At 69 bytes from 7161, this range ends at 7230. Entries 325 and 347 use the same
			// length.
			return StringCache[297] ?? DecodeString(297, 7161, 69);
		}
		public static string GetString298()
		{
			return StringCache[298] ?? DecodeString(298, 7230, 17);
		}
		public static string GetString299()
		{
			return StringCache[299] ?? DecodeString(299, 7247, 17);
		}
		public static string GetString300()
		{
			return StringCache[300] ?? DecodeString(300, 7264, 16);
		}
		public static string GetString301()
		{
			return StringCache[301] ?? DecodeString(301, 7280, 14);
		}
		public static string GetString302()
		{
			return StringCache[302] ?? DecodeString(302, 7294, 11);
		}
		public static string GetString303()
		{
			return StringCache[303] ?? DecodeString(303, 7305, 21);
		}
		public static string GetString304()
		{
			return StringCache[304] ?? DecodeString(304, 7326, 5);
		}
		public static string GetString305()
		{
			return StringCache[305] ?? DecodeString(305, 7331, 6);
		}
		public static string GetString306()
		{
			return StringCache[306] ?? DecodeString(306, 7337, 26);
		}
		public static string GetString307()
		{
			return StringCache[307] ?? DecodeString(307, 7363, 35);
		}
		public static string GetString308()
		{
			return StringCache[308] ?? DecodeString(308, 7398, 20);
		}
		public static string GetString309()
		{
			return StringCache[309] ?? DecodeString(309, 7418, 9);
		}
		public static string GetString310()
		{
			return StringCache[310] ?? DecodeString(310, 7427, 7);
		}
		public static string GetString311()
		{
			return StringCache[311] ?? DecodeString(311, 7434, 8);
		}
		public static string GetString312()
		{
			return StringCache[312] ?? DecodeString(312, 7442, 12);
		}
		public static string GetString313()
		{
			return StringCache[313] ?? DecodeString(313, 7454, 9);
		}
		public static string GetString314()
		{
			return StringCache[314] ?? DecodeString(314, 7463, 38);
		}
		public static string GetString315()
		{
			return StringCache[315] ?? DecodeString(315, 7501, 18);
		}
		public static string GetString316()
		{
			return StringCache[316] ?? DecodeString(316, 7519, 3);
		}
		public static string GetString317()
		{
			return StringCache[317] ?? DecodeString(317, 7522, 15);
		}
		public static string GetString318()
		{
			return StringCache[318] ?? DecodeString(318, 7537, 2);
		}
		public static string GetString319()
		{
			return StringCache[319] ?? DecodeString(319, 7539, 2);
		}
		public static string GetString320()
		{
			// Entry 320 is 48 bytes at 7541, and entries 321 to 323 are 49 bytes each at 7589,
			// 7638 and 7687. The run ends at 7736.
			return StringCache[320] ?? DecodeString(320, 7541, 48);
		}
		public static string GetString321()
		{
			return StringCache[321] ?? DecodeString(321, 7589, 49);
		}
		public static string GetString322()
		{
			return StringCache[322] ?? DecodeString(322, 7638, 49);
		}
		public static string GetString323()
		{
			return StringCache[323] ?? DecodeString(323, 7687, 49);
		}
		public static string GetString324()
		{
			return StringCache[324] ?? DecodeString(324, 7736, 15);
		}
		public static string GetString325()
		{
			// Covers 69 bytes from 7751, reaching 7820.
			return StringCache[325] ?? DecodeString(325, 7751, 69);
		}
		public static string GetString326()
		{
			return StringCache[326] ?? DecodeString(326, 7820, 2);
		}
		public static string GetString327()
		{
			return StringCache[327] ?? DecodeString(327, 7822, 4);
		}
		public static string GetString328()
		{
			return StringCache[328] ?? DecodeString(328, 7826, 49);
		}
		public static string GetString329()
		{
			return StringCache[329] ?? DecodeString(329, 7875, 10);
		}
		public static string GetString330()
		{
			return StringCache[330] ?? DecodeString(330, 7885, 19);
		}
		public static string GetString331()
		{
			return StringCache[331] ?? DecodeString(331, 7904, 23);
		}
		public static string GetString332()
		{
			return StringCache[332] ?? DecodeString(332, 7927, 15);
		}
		public static string GetString333()
		{
			return StringCache[333] ?? DecodeString(333, 7942, 12);
		}
		public static string GetString334()
		{
			return StringCache[334] ?? DecodeString(334, 7954, 23);
		}
		public static string GetString335()
		{
			return StringCache[335] ?? DecodeString(335, 7977, 33);
		}
		public static string GetString336()
		{
			return StringCache[336] ?? DecodeString(336, 8010, 10);
		}
		public static string GetString337()
		{
			return StringCache[337] ?? DecodeString(337, 8020, 4);
		}
		public static string GetString338()
		{
			return StringCache[338] ?? DecodeString(338, 8024, 37);
		}
		public static string GetString339()
		{
			return StringCache[339] ?? DecodeString(339, 8061, 5);
		}
		public static string GetString340()
		{
			return StringCache[340] ?? DecodeString(340, 8066, 33);
		}
		public static string GetString341()
		{
			return StringCache[341] ?? DecodeString(341, 8099, 13);
		}
		public static string GetString342()
		{
			return StringCache[342] ?? DecodeString(342, 8112, 15);
		}
		public static string GetString343()
		{
			return StringCache[343] ?? DecodeString(343, 8127, 6);
		}
		public static string GetString344()
		{
			return StringCache[344] ?? DecodeString(344, 8133, 12);
		}
		public static string GetString345()
		{
			return StringCache[345] ?? DecodeString(345, 8145, 46);
		}
		public static string GetString346()
		{
			// Offset 8191 is 8145 + 46, the end of entry 345; 13 bytes take this range to 8204.
			return StringCache[346] ?? DecodeString(346, 8191, 13);
		}
		public static string GetString347()
		{
			return StringCache[347] ?? DecodeString(347, 8204, 69);
		}
		public static string GetString348()
		{
			return StringCache[348] ?? DecodeString(348, 8273, 26);
		}
		public static string GetString349()
		{
			return StringCache[349] ?? DecodeString(349, 8299, 23);
		}
		public static string GetString350()
		{
			return StringCache[350] ?? DecodeString(350, 8322, 30);
		}
		public static string GetString351()
		{
			return StringCache[351] ?? DecodeString(351, 8352, 15);
		}
		public static string GetString352()
		{
			return StringCache[352] ?? DecodeString(352, 8367, 13);
		}
		public static string GetString353()
		{
			return StringCache[353] ?? DecodeString(353, 8380, 2);
		}
		public static string GetString354()
		{
			return StringCache[354] ?? DecodeString(354, 8382, 44);
		}
		public static string GetString355()
		{
			return StringCache[355] ?? DecodeString(355, 8426, 10);
		}
		public static string GetString356()
		{
			return StringCache[356] ?? DecodeString(356, 8436, 13);
		}
		public static string GetString357()
		{
			return StringCache[357] ?? DecodeString(357, 8449, 7);
		}
		public static string GetString358()
		{
			return StringCache[358] ?? DecodeString(358, 8456, 37);
		}
		public static string GetString359()
		{
			return StringCache[359] ?? DecodeString(359, 8493, 9);
		}
		public static string GetString360()
		{
			return StringCache[360] ?? DecodeString(360, 8502, 16);
		}
		public static string GetString361()
		{
			return StringCache[361] ?? DecodeString(361, 8518, 18);
		}
		public static string GetString362()
		{
			// At 86 bytes from 8536, this is the longest range in the last stretch of entries; it
			// ends at 8622.
			return StringCache[362] ?? DecodeString(362, 8536, 86);
		}
		public static string GetString363()
		{
			return StringCache[363] ?? DecodeString(363, 8622, 12);
		}
		public static string GetString364()
		{
			return StringCache[364] ?? DecodeString(364, 8634, 21);
		}
		public static string GetString365()
		{
			return StringCache[365] ?? DecodeString(365, 8655, 20);
		}
		public static string GetString366()
		{
			return StringCache[366] ?? DecodeString(366, 8675, 44);
		}
		public static string GetString367()
		{
			return StringCache[367] ?? DecodeString(367, 8719, 26);
		}
		public static string GetString368()
		{
			return StringCache[368] ?? DecodeString(368, 8745, 19);
		}
		public static string GetString369()
		{
			return StringCache[369] ?? DecodeString(369, 8764, 4);
		}
		public static string GetString370()
		{
			return StringCache[370] ?? DecodeString(370, 8768, 10);
		}
		public static string GetString371()
		{
			return StringCache[371] ?? DecodeString(371, 8778, 3);
		}
		public static string GetString372()
		{
			return StringCache[372] ?? DecodeString(372, 8781, 17);
		}
		public static string GetString373()
		{
			// Ends at 8798 + 33 = 8831, where the final entry begins.
			return StringCache[373] ?? DecodeString(373, 8798, 33);
		}
		public static string GetString374()
		{
			// Last entry: 8831 + 16 = 8847, so EncodedBytes must be at least 8847 bytes long. The
			// buffer may be longer, because no getter here reads beyond this point. A new entry
			// would start at 8847 and would need StringCache to hold at least 376 slots.
			return StringCache[374] ?? DecodeString(374, 8831, 16);
		}
	}
}

/*
 * Serves a fixed set of strings by numeric index from one shared byte array. Each string is
 * decoded from UTF-8 the first time it is asked for, and the result is kept in a parallel cache
 * array. Every numbered accessor passes its own index, a hard-coded byte offset and a byte length
 * to Decode. Decode slices the shared bytes, stores the decoded string in the matching cache slot
 * and returns it. Later calls for that index find a non-null slot and skip decoding. Both static
 * arrays are shared by every accessor and must be populated before the first call; for every
 * accessor here to work, the cache needs at least 387 slots and the byte array at least 6952
 * bytes.
 */
#pragma warning disable
namespace App.Text
{
    using System.Runtime.InteropServices;
    using System.Text;

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds the UTF-8 bytes of all strings packed back to back. Each accessor's offset is the
        /// previous accessor's offset plus its length, so GetString0 covers bytes 0 to 9 and
        /// GetString1 starts at 10. Decode applies plain UTF-8 decoding to these bytes and no other
        /// transformation. Nothing in this class assigns the array, so it must be set before any
        /// accessor runs; if it is null, the first uncached call fails inside Decode.
        /// </summary>
        internal static byte[] EncryptedData;
        /// <summary>
        /// Slot n holds the string for index n once that index has been decoded; a null slot means
        /// not yet decoded. The array needs at least 387 slots because index 386 is used. Nothing
        /// here clears a slot, so if EncryptedData is replaced after a slot is filled, that
        /// accessor keeps returning the old string until the cache array itself is replaced. A null
        /// or too-short cache makes an accessor throw on its first read, before EncryptedData is
        /// touched.
        /// </summary>
        internal static string[] StringCache;

        /// <summary>
        /// Turns bytes offset through offset + length - 1 into a string and stores it under index.
        /// Length counts bytes, not characters, so a multi-byte UTF-8 sequence yields fewer chars
        /// than bytes. If offset and length run past the end of EncryptedData, GetString throws
        /// ArgumentOutOfRangeException before the cache is written. That slot then stays null, and
        /// the next call tries to decode again.
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            // Encoding.UTF8 replaces malformed byte sequences with U+FFFD rather than throwing. A
            // range that cuts through a multi-byte character still returns a string, with
            // replacement characters where the cut falls.
            string value = Encoding.UTF8.GetString(EncryptedData, offset, length);
            // Writing the slot before returning is what lets the ?? in each accessor short-circuit
            // on later calls. No lock guards this write. Two threads that find the same empty slot
            // may both decode it, and the later store wins; both strings come from the same bytes,
            // so they are equal in content though possibly separate objects.
            StringCache[index] = value;
            // A single-threaded caller gets the same reference that is now cached, so first and
            // later calls return one instance.
            return value;
        }

        /// <summary>
        /// Every accessor below follows this pattern: return the cached string if the slot is
        /// non-null, otherwise ask Decode to fill it. Here slot 0 is filled from bytes 0 to 9
        /// (offset 0, length 10). The index read and the index passed to Decode must match. If they
        /// differed, Decode would fill another slot, this one would stay null, and every call would
        /// decode again.
        /// </summary>
        public static string GetString0() => StringCache[0] ?? Decode(0, 0, 10);

        /// <summary>
        /// Offset 10 is 0 + 10, the end of GetString0's range. This running sum keeps ranges from
        /// overlapping, so changing one length means shifting the offset of every later accessor by
        /// the same amount.
        /// </summary>
        public static string GetString1() => StringCache[1] ?? Decode(1, 10, 29);

        /// <summary>
        /// 39 is 10 + 29: each accessor starts exactly where the previous range ends.
        /// </summary>
        public static string GetString2() => StringCache[2] ?? Decode(2, 39, 10);

        public static string GetString3() => StringCache[3] ?? Decode(3, 49, 20);

        public static string GetString4() => StringCache[4] ?? Decode(4, 69, 16);

        public static string GetString5() => StringCache[5] ?? Decode(5, 85, 21);

        public static string GetString6() => StringCache[6] ?? Decode(6, 106, 14);

        public static string GetString7() => StringCache[7] ?? Decode(7, 120, 22);

        public static string GetString8() => StringCache[8] ?? Decode(8, 142, 16);

        public static string GetString9() => StringCache[9] ?? Decode(9, 158, 18);

        public static string GetString10() => StringCache[10] ?? Decode(10, 176, 16);

        public static string GetString11() => StringCache[11] ?? Decode(11, 192, 11);

        public static string GetString12() => StringCache[12] ?? Decode(12, 203, 16);

        public static string GetString13() => StringCache[13] ?? Decode(13, 219, 12);

        public static string GetString14() => StringCache[14] ?? Decode(14, 231, 12);

        public static string GetString15() => StringCache[15] ?? Decode(15, 243, 10);

        public static string GetString16() => StringCache[16] ?? Decode(16, 253, 9);

        public static string GetString17() => StringCache[17] ?? Decode(17, 262, 14);

        public static string GetString18() => StringCache[18] ?? Decode(18, 276, 15);

        public static string GetString19() => StringCache[19] ?? Decode(19, 291, 21);

        public static string GetString20() => StringCache[20] ?? Decode(20, 312, 20);

        public static string GetString21() => StringCache[21] ?? Decode(21, 332, 10);

        public static string GetString22() => StringCache[22] ?? Decode(22, 342, 7);

        public static string GetString23() => StringCache[23] ?? Decode(23, 349, 18);

        public static string GetString24() => StringCache[24] ?? Decode(24, 367, 9);

        public static string GetString25() => StringCache[25] ?? Decode(25, 376, 19);

        public static string GetString26() => StringCache[26] ?? Decode(26, 395, 12);

        public static string GetString27() => StringCache[27] ?? Decode(27, 407, 6);

        public static string GetString28() => StringCache[28] ?? Decode(28, 413, 11);

        public static string GetString29() => StringCache[29] ?? Decode(29, 424, 9);

        /// <summary>
        /// A 41-byte range starting at 433 ends at 474, which is where GetString31 begins.
        /// </summary>
        public static string GetString30() => StringCache[30] ?? Decode(30, 433, 41);

        public static string GetString31() => StringCache[31] ?? Decode(31, 474, 3);

        /// <summary>
        /// Two bytes at 477 decode to two chars if both are below 0x80. A lead byte of a two-byte
        /// sequence followed by its continuation byte decodes to one char.
        /// </summary>
        public static string GetString32() => StringCache[32] ?? Decode(32, 477, 2);

        /// <summary>
        /// A one-byte range at 479 decodes to one char if the byte is below 0x80. A lone byte of
        /// 0x80 or above is malformed UTF-8 on its own and becomes U+FFFD.
        /// </summary>
        public static string GetString33() => StringCache[33] ?? Decode(33, 479, 1);

        public static string GetString34() => StringCache[34] ?? Decode(34, 480, 17);

        public static string GetString35() => StringCache[35] ?? Decode(35, 497, 16);

        public static string GetString36() => StringCache[36] ?? Decode(36, 513, 12);

        public static string GetString37() => StringCache[37] ?? Decode(37, 525, 5);

        public static string GetString38() => StringCache[38] ?? Decode(38, 530, 16);

        public static string GetString39() => StringCache[39] ?? Decode(39, 546, 19);

        public static string GetString40() => StringCache[40] ?? Decode(40, 565, 20);

        public static string GetString41() => StringCache[41] ?? Decode(41, 585, 36);

        /// <summary>
        /// 621 + 49 = 670, the start of GetString43's range.
        /// </summary>
        public static string GetString42() => StringCache[42] ?? Decode(42, 621, 49);

        /// <summary>
        /// At 84 bytes this is one of the longer ranges; 670 + 84 = 754 is where GetString44
        /// begins.
        /// </summary>
        public static string GetString43() => StringCache[43] ?? Decode(43, 670, 84);

        public static string GetString44() => StringCache[44] ?? Decode(44, 754, 11);

        public static string GetString45() => StringCache[45] ?? Decode(45, 765, 10);

        public static string GetString46() => StringCache[46] ?? Decode(46, 775, 11);

        public static string GetString47() => StringCache[47] ?? Decode(47, 786, 12);

        public static string GetString48() => StringCache[48] ?? Decode(48, 798, 13);

        public static string GetString49() => StringCache[49] ?? Decode(49, 811, 9);

        public static string GetString50() => StringCache[50] ?? Decode(50, 820, 36);

        public static string GetString51() => StringCache[51] ?? Decode(51, 856, 5);

        public static string GetString52() => StringCache[52] ?? Decode(52, 861, 5);

        public static string GetString53() => StringCache[53] ?? Decode(53, 866, 5);

        public static string GetString54() => StringCache[54] ?? Decode(54, 871, 20);

        public static string GetString55() => StringCache[55] ?? Decode(55, 891, 6);

        public static string GetString56() => StringCache[56] ?? Decode(56, 897, 27);

        /// <summary>
        /// The longest range in the table: 436 bytes from 924, ending at 1360, which is
        /// GetString58's offset.
        /// </summary>
        public static string GetString57() => StringCache[57] ?? Decode(57, 924, 436);

        public static string GetString58() => StringCache[58] ?? Decode(58, 1360, 25);

        /// <summary>
        /// A zero-length range. Decode returns an empty string, which is non-null, so after the
        /// first call the slot counts as filled and decoding is skipped. Its offset 1385 equals
        /// GetString60's, because a zero-length range takes up no bytes.
        /// </summary>
        public static string GetString59() => StringCache[59] ?? Decode(59, 1385, 0);

        /// <summary>
        /// Starts at 1385, the same offset as GetString59, because the zero-length range before it
        /// advanced the running sum by nothing (1360 + 25 + 0 = 1385).
        /// </summary>
        public static string GetString60() => StringCache[60] ?? Decode(60, 1385, 31);

        public static string GetString61() => StringCache[61] ?? Decode(61, 1416, 44);

        public static string GetString62() => StringCache[62] ?? Decode(62, 1460, 14);

        public static string GetString63() => StringCache[63] ?? Decode(63, 1474, 13);

        public static string GetString64() => StringCache[64] ?? Decode(64, 1487, 41);

        public static string GetString65() => StringCache[65] ?? Decode(65, 1528, 55);

        public static string GetString66() => StringCache[66] ?? Decode(66, 1583, 51);

        public static string GetString67() => StringCache[67] ?? Decode(67, 1634, 47);

        public static string GetString68() => StringCache[68] ?? Decode(68, 1681, 25);

        public static string GetString69() => StringCache[69] ?? Decode(69, 1706, 13);

        public static string GetString70() => StringCache[70] ?? Decode(70, 1719, 9);

        /// <summary>
        /// Indexes 71 and 72 are adjacent two-byte ranges at 1728 and 1730. A two-byte range may
        /// hold one char or two, depending on the byte values.
        /// </summary>
        public static string GetString71() => StringCache[71] ?? Decode(71, 1728, 2);

        public static string GetString72() => StringCache[72] ?? Decode(72, 1730, 2);

        public static string GetString73() => StringCache[73] ?? Decode(73, 1732, 22);

        public static string GetString74() => StringCache[74] ?? Decode(74, 1754, 2);

        public static string GetString75() => StringCache[75] ?? Decode(75, 1756, 21);

        public static string GetString76() => StringCache[76] ?? Decode(76, 1777, 4);

        public static string GetString77() => StringCache[77] ?? Decode(77, 1781, 7);

        public static string GetString78() => StringCache[78] ?? Decode(78, 1788, 5);

        public static string GetString79() => StringCache[79] ?? Decode(79, 1793, 1);

        public static string GetString80() => StringCache[80] ?? Decode(80, 1794, 1);

        public static string GetString81() => StringCache[81] ?? Decode(81, 1795, 5);

        public static string GetString82() => StringCache[82] ?? Decode(82, 1800, 45);

        public static string GetString83() => StringCache[83] ?? Decode(83, 1845, 25);

        public static string GetString84() => StringCache[84] ?? Decode(84, 1870, 9);

        public static string GetString85() => StringCache[85] ?? Decode(85, 1879, 30);

        public static string GetString86() => StringCache[86] ?? Decode(86, 1909, 17);

        public static string GetString87() => StringCache[87] ?? Decode(87, 1926, 6);

        public static string GetString88() => StringCache[88] ?? Decode(88, 1932, 12);

        public static string GetString89() => StringCache[89] ?? Decode(89, 1944, 14);

        public static string GetString90() => StringCache[90] ?? Decode(90, 1958, 26);

        /// <summary>
        /// 1984 + 78 = 2062, the start of the one-byte range used by GetString92.
        /// </summary>
        public static string GetString91() => StringCache[91] ?? Decode(91, 1984, 78);

        /// <summary>
        /// One byte at 2062; GetString93 then starts at 2063.
        /// </summary>
        public static string GetString92() => StringCache[92] ?? Decode(92, 2062, 1);

        public static string GetString93() => StringCache[93] ?? Decode(93, 2063, 25);

        public static string GetString94() => StringCache[94] ?? Decode(94, 2088, 55);

        public static string GetString95() => StringCache[95] ?? Decode(95, 2143, 6);

        public static string GetString96() => StringCache[96] ?? Decode(96, 2149, 9);

        public static string GetString97() => StringCache[97] ?? Decode(97, 2158, 50);

        public static string GetString98() => StringCache[98] ?? Decode(98, 2208, 18);

        /// <summary>
        /// No accessor here uses index 99. GetString98 ends at 2208 + 18 = 2226, but this range
        /// starts at 2240, so bytes 2226 to 2239 are read by no accessor in this class and cache
        /// slot 99 is never filled by it.
        /// </summary>
        public static string GetString100() => StringCache[100] ?? Decode(100, 2240, 21);

        public static string GetString101() => StringCache[101] ?? Decode(101, 2261, 2);

        public static string GetString102() => StringCache[102] ?? Decode(102, 2263, 23);

        public static string GetString103() => StringCache[103] ?? Decode(103, 2286, 42);

        public static string GetString104() => StringCache[104] ?? Decode(104, 2328, 28);

        public static string GetString105() => StringCache[105] ?? Decode(105, 2356, 19);

        /// <summary>
        /// One byte at 2375, followed at 2376 by the eight-byte range of GetString107.
        /// </summary>
        public static string GetString106() => StringCache[106] ?? Decode(106, 2375, 1);

        public static string GetString107() => StringCache[107] ?? Decode(107, 2376, 8);

        public static string GetString108() => StringCache[108] ?? Decode(108, 2384, 47);

        public static string GetString109() => StringCache[109] ?? Decode(109, 2431, 37);

        public static string GetString110() => StringCache[110] ?? Decode(110, 2468, 34);

        public static string GetString111() => StringCache[111] ?? Decode(111, 2502, 30);

        /// <summary>
        /// Indexes 112 to 116 are five 36-byte ranges spaced 36 apart, at 2532, 2568, 2604, 2640
        /// and 2676. Equal lengths say nothing about whether the contents match; each is decoded
        /// and cached on its own.
        /// </summary>
        public static string GetString112() => StringCache[112] ?? Decode(112, 2532, 36);

        public static string GetString113() => StringCache[113] ?? Decode(113, 2568, 36);

        public static string GetString114() => StringCache[114] ?? Decode(114, 2604, 36);

        public static string GetString115() => StringCache[115] ?? Decode(115, 2640, 36);

        public static string GetString116() => StringCache[116] ?? Decode(116, 2676, 36);

        /// <summary>
        /// One byte at 2712; 2712 + 1 = 2713 is GetString118's offset.
        /// </summary>
        public static string GetString117() => StringCache[117] ?? Decode(117, 2712, 1);

        public static string GetString118() => StringCache[118] ?? Decode(118, 2713, 20);

        public static string GetString119() => StringCache[119] ?? Decode(119, 2733, 8);

        public static string GetString120() => StringCache[120] ?? Decode(120, 2741, 10);

        public static string GetString121() => StringCache[121] ?? Decode(121, 2751, 17);

        public static string GetString122() => StringCache[122] ?? Decode(122, 2768, 17);

        public static string GetString123() => StringCache[123] ?? Decode(123, 2785, 2);

        public static string GetString124() => StringCache[124] ?? Decode(124, 2787, 11);

        public static string GetString125() => StringCache[125] ?? Decode(125, 2798, 1);

        /// <summary>
        /// Index 126 has no accessor here. GetString125 ends at 2798 + 1 = 2799, and this range
        /// starts at 2839, so the 40 bytes from 2799 to 2838 are not read by these accessors.
        /// </summary>
        public static string GetString127() => StringCache[127] ?? Decode(127, 2839, 3);

        public static string GetString128() => StringCache[128] ?? Decode(128, 2842, 44);

        public static string GetString129() => StringCache[129] ?? Decode(129, 2886, 21);

        public static string GetString130() => StringCache[130] ?? Decode(130, 2907, 31);

        public static string GetString131() => StringCache[131] ?? Decode(131, 2938, 25);

        public static string GetString132() => StringCache[132] ?? Decode(132, 2963, 1);

        public static string GetString133() => StringCache[133] ?? Decode(133, 2964, 21);

        public static string GetString134() => StringCache[134] ?? Decode(134, 2985, 32);

        public static string GetString135() => StringCache[135] ?? Decode(135, 3017, 4);

        public static string GetString136() => StringCache[136] ?? Decode(136, 3021, 1);

        public static string GetString137() => StringCache[137] ?? Decode(137, 3022, 22);

        public static string GetString138() => StringCache[138] ?? Decode(138, 3044, 3);

        public static string GetString139() => StringCache[139] ?? Decode(139, 3047, 7);

        public static string GetString140() => StringCache[140] ?? Decode(140, 3054, 30);

        public static string GetString141() => StringCache[141] ?? Decode(141, 3084, 31);

        public static string GetString142() => StringCache[142] ?? Decode(142, 3115, 1);

        /// <summary>
        /// Index 143 is skipped. GetString142 ends at 3115 + 1 = 3116, so the single byte at 3116
        /// lies between that range and this one, which starts at 3117.
        /// </summary>
        public static string GetString144() => StringCache[144] ?? Decode(144, 3117, 17);

        public static string GetString145() => StringCache[145] ?? Decode(145, 3134, 9);

        public static string GetString146() => StringCache[146] ?? Decode(146, 3143, 6);

        public static string GetString147() => StringCache[147] ?? Decode(147, 3149, 6);

        public static string GetString148() => StringCache[148] ?? Decode(148, 3155, 25);

        public static string GetString149() => StringCache[149] ?? Decode(149, 3180, 6);

        public static string GetString150() => StringCache[150] ?? Decode(150, 3186, 2);

        public static string GetString151() => StringCache[151] ?? Decode(151, 3188, 10);

        public static string GetString152() => StringCache[152] ?? Decode(152, 3198, 29);

        public static string GetString153() => StringCache[153] ?? Decode(153, 3227, 7);

        public static string GetString154() => StringCache[154] ?? Decode(154, 3234, 7);

        public static string GetString155() => StringCache[155] ?? Decode(155, 3241, 11);

        public static string GetString156() => StringCache[156] ?? Decode(156, 3252, 7);

        public static string GetString157() => StringCache[157] ?? Decode(157, 3259, 8);

        public static string GetString158() => StringCache[158] ?? Decode(158, 3267, 5);

        public static string GetString159() => StringCache[159] ?? Decode(159, 3272, 16);

        public static string GetString160() => StringCache[160] ?? Decode(160, 3288, 4);

        public static string GetString161() => StringCache[161] ?? Decode(161, 3292, 5);

        public static string GetString162() => StringCache[162] ?? Decode(162, 3297, 32);

        public static string GetString163() => StringCache[163] ?? Decode(163, 3329, 19);

        public static string GetString164() => StringCache[164] ?? Decode(164, 3348, 1);

        public static string GetString165() => StringCache[165] ?? Decode(165, 3349, 19);

        public static string GetString166() => StringCache[166] ?? Decode(166, 3368, 17);

        /// <summary>
        /// Index 167 is skipped. GetString166 ends at 3368 + 17 = 3385, leaving bytes 3385 to 3392
        /// unread before this range at 3393.
        /// </summary>
        public static string GetString168() => StringCache[168] ?? Decode(168, 3393, 9);

        /// <summary>
        /// Index 169 is skipped. 3393 + 9 = 3402, so bytes 3402 to 3411 lie before this range at
        /// 3412.
        /// </summary>
        public static string GetString170() => StringCache[170] ?? Decode(170, 3412, 5);

        public static string GetString171() => StringCache[171] ?? Decode(171, 3417, 6);

        public static string GetString172() => StringCache[172] ?? Decode(172, 3423, 8);

        /// <summary>
        /// Index 173 is skipped. GetString172 ends at 3423 + 8 = 3431, leaving bytes 3431 to 3434
        /// before 3435.
        /// </summary>
        public static string GetString174() => StringCache[174] ?? Decode(174, 3435, 15);

        public static string GetString175() => StringCache[175] ?? Decode(175, 3450, 11);

        public static string GetString176() => StringCache[176] ?? Decode(176, 3461, 14);

        public static string GetString177() => StringCache[177] ?? Decode(177, 3475, 4);

        public static string GetString178() => StringCache[178] ?? Decode(178, 3479, 15);

        public static string GetString179() => StringCache[179] ?? Decode(179, 3494, 8);

        public static string GetString180() => StringCache[180] ?? Decode(180, 3502, 3);

        public static string GetString181() => StringCache[181] ?? Decode(181, 3505, 15);

        public static string GetString182() => StringCache[182] ?? Decode(182, 3520, 15);

        public static string GetString183() => StringCache[183] ?? Decode(183, 3535, 14);

        public static string GetString184() => StringCache[184] ?? Decode(184, 3549, 14);

        public static string GetString185() => StringCache[185] ?? Decode(185, 3563, 32);

        public static string GetString186() => StringCache[186] ?? Decode(186, 3595, 5);

        public static string GetString187() => StringCache[187] ?? Decode(187, 3600, 16);

        public static string GetString188() => StringCache[188] ?? Decode(188, 3616, 8);

        public static string GetString189() => StringCache[189] ?? Decode(189, 3624, 25);

        public static string GetString190() => StringCache[190] ?? Decode(190, 3649, 21);

        public static string GetString191() => StringCache[191] ?? Decode(191, 3670, 9);

        public static string GetString192() => StringCache[192] ?? Decode(192, 3679, 15);

        public static string GetString193() => StringCache[193] ?? Decode(193, 3694, 15);

        public static string GetString194() => StringCache[194] ?? Decode(194, 3709, 8);

        public static string GetString195() => StringCache[195] ?? Decode(195, 3717, 24);

        /// <summary>
        /// 3741 + 46 = 3787, GetString197's offset, so the ranges stay contiguous through this run
        /// of longer entries.
        /// </summary>
        public static string GetString196() => StringCache[196] ?? Decode(196, 3741, 46);

        public static string GetString197() => StringCache[197] ?? Decode(197, 3787, 35);

        public static string GetString198() => StringCache[198] ?? Decode(198, 3822, 47);

        public static string GetString199() => StringCache[199] ?? Decode(199, 3869, 39);

        public static string GetString200() => StringCache[200] ?? Decode(200, 3908, 31);

        public static string GetString201() => StringCache[201] ?? Decode(201, 3939, 6);

        public static string GetString202() => StringCache[202] ?? Decode(202, 3945, 8);

        /// <summary>
        /// Index 203 is skipped. GetString202 ends at 3945 + 8 = 3953, and this range begins at
        /// 3963, so bytes 3953 to 3962 are not read here.
        /// </summary>
        public static string GetString204() => StringCache[204] ?? Decode(204, 3963, 29);

        public static string GetString205() => StringCache[205] ?? Decode(205, 3992, 17);

        public static string GetString206() => StringCache[206] ?? Decode(206, 4009, 22);

        public static string GetString207() => StringCache[207] ?? Decode(207, 4031, 32);

        public static string GetString208() => StringCache[208] ?? Decode(208, 4063, 28);

        public static string GetString209() => StringCache[209] ?? Decode(209, 4091, 7);

        public static string GetString210() => StringCache[210] ?? Decode(210, 4098, 17);

        public static string GetString211() => StringCache[211] ?? Decode(211, 4115, 14);

        public static string GetString212() => StringCache[212] ?? Decode(212, 4129, 9);

        public static string GetString213() => StringCache[213] ?? Decode(213, 4138, 16);

        public static string GetString214() => StringCache[214] ?? Decode(214, 4154, 5);

        public static string GetString215() => StringCache[215] ?? Decode(215, 4159, 7);

        public static string GetString216() => StringCache[216] ?? Decode(216, 4166, 9);

        public static string GetString217() => StringCache[217] ?? Decode(217, 4175, 51);

        public static string GetString218() => StringCache[218] ?? Decode(218, 4226, 47);

        public static string GetString219() => StringCache[219] ?? Decode(219, 4273, 15);

        /// <summary>
        /// An 83-byte range from 4288, ending at 4371, where GetString221 begins.
        /// </summary>
        public static string GetString220() => StringCache[220] ?? Decode(220, 4288, 83);

        public static string GetString221() => StringCache[221] ?? Decode(221, 4371, 43);

        public static string GetString222() => StringCache[222] ?? Decode(222, 4414, 24);

        public static string GetString223() => StringCache[223] ?? Decode(223, 4438, 24);

        public static string GetString224() => StringCache[224] ?? Decode(224, 4462, 14);

        public static string GetString225() => StringCache[225] ?? Decode(225, 4476, 8);

        public static string GetString226() => StringCache[226] ?? Decode(226, 4484, 12);

        public static string GetString227() => StringCache[227] ?? Decode(227, 4496, 25);

        public static string GetString228() => StringCache[228] ?? Decode(228, 4521, 20);

        public static string GetString229() => StringCache[229] ?? Decode(229, 4541, 54);

        public static string GetString230() => StringCache[230] ?? Decode(230, 4595, 36);

        public static string GetString231() => StringCache[231] ?? Decode(231, 4631, 20);

        public static string GetString232() => StringCache[232] ?? Decode(232, 4651, 34);

        public static string GetString233() => StringCache[233] ?? Decode(233, 4685, 1);

        public static string GetString234() => StringCache[234] ?? Decode(234, 4686, 14);

        public static string GetString235() => StringCache[235] ?? Decode(235, 4700, 10);

        public static string GetString236() => StringCache[236] ?? Decode(236, 4710, 18);

        public static string GetString237() => StringCache[237] ?? Decode(237, 4728, 1);

        public static string GetString238() => StringCache[238] ?? Decode(238, 4729, 5);

        public static string GetString239() => StringCache[239] ?? Decode(239, 4734, 5);

        public static string GetString240() => StringCache[240] ?? Decode(240, 4739, 43);

        public static string GetString241() => StringCache[241] ?? Decode(241, 4782, 10);

        /// <summary>
        /// 4792 + 24 = 4816, the offset of GetString243.
        /// </summary>
        public static string GetString242() => StringCache[242] ?? Decode(242, 4792, 24);

        public static string GetString243() => StringCache[243] ?? Decode(243, 4816, 13);

        public static string GetString244() => StringCache[244] ?? Decode(244, 4829, 11);

        public static string GetString245() => StringCache[245] ?? Decode(245, 4840, 13);

        public static string GetString246() => StringCache[246] ?? Decode(246, 4853, 15);

        public static string GetString247() => StringCache[247] ?? Decode(247, 4868, 25);

        public static string GetString248() => StringCache[248] ?? Decode(248, 4893, 16);

        public static string GetString249() => StringCache[249] ?? Decode(249, 4909, 26);

        public static string GetString250() => StringCache[250] ?? Decode(250, 4935, 21);

        public static string GetString251() => StringCache[251] ?? Decode(251, 4956, 2);

        public static string GetString252() => StringCache[252] ?? Decode(252, 4958, 9);

        public static string GetString253() => StringCache[253] ?? Decode(253, 4967, 13);

        public static string GetString254() => StringCache[254] ?? Decode(254, 4980, 12);

        public static string GetString255() => StringCache[255] ?? Decode(255, 4992, 4);

        public static string GetString256() => StringCache[256] ?? Decode(256, 4996, 8);

        public static string GetString257() => StringCache[257] ?? Decode(257, 5004, 3);

        public static string GetString258() => StringCache[258] ?? Decode(258, 5007, 5);

        public static string GetString259() => StringCache[259] ?? Decode(259, 5012, 2);

        public static string GetString260() => StringCache[260] ?? Decode(260, 5014, 3);

        public static string GetString261() => StringCache[261] ?? Decode(261, 5017, 3);

        public static string GetString262() => StringCache[262] ?? Decode(262, 5020, 3);

        public static string GetString263() => StringCache[263] ?? Decode(263, 5023, 3);

        public static string GetString264() => StringCache[264] ?? Decode(264, 5026, 4);

        /// <summary>
        /// Indexes 265 to 267 have no accessors here. GetString264 ends at 5026 + 4 = 5030, leaving
        /// the 12 bytes from 5030 to 5041 unread before this range at 5042.
        /// </summary>
        public static string GetString268() => StringCache[268] ?? Decode(268, 5042, 2);

        public static string GetString269() => StringCache[269] ?? Decode(269, 5044, 2);

        /// <summary>
        /// Indexes 270 to 273 are four one-byte ranges at 5046, 5047, 5048 and 5049. Each caches at
        /// most one char if its byte is ASCII, or U+FFFD if it is not.
        /// </summary>
        public static string GetString270() => StringCache[270] ?? Decode(270, 5046, 1);

        public static string GetString271() => StringCache[271] ?? Decode(271, 5047, 1);

        public static string GetString272() => StringCache[272] ?? Decode(272, 5048, 1);

        public static string GetString273() => StringCache[273] ?? Decode(273, 5049, 1);

        public static string GetString274() => StringCache[274] ?? Decode(274, 5050, 2);

        /// <summary>
        /// 5052 + 14 = 5066, the offset used by GetString276.
        /// </summary>
        public static string GetString275() => StringCache[275] ?? Decode(275, 5052, 14);

        public static string GetString276() => StringCache[276] ?? Decode(276, 5066, 2);

        public static string GetString277() => StringCache[277] ?? Decode(277, 5068, 3);

        public static string GetString278() => StringCache[278] ?? Decode(278, 5071, 1);

        public static string GetString279() => StringCache[279] ?? Decode(279, 5072, 1);

        public static string GetString280() => StringCache[280] ?? Decode(280, 5073, 15);

        /// <summary>
        /// Indexes 281 and 282 are skipped. GetString280 ends at 5073 + 15 = 5088, and this range
        /// starts at 5138, so the 50 bytes from 5088 to 5137 are not read by these accessors.
        /// </summary>
        public static string GetString283() => StringCache[283] ?? Decode(283, 5138, 25);

        public static string GetString284() => StringCache[284] ?? Decode(284, 5163, 2);

        public static string GetString285() => StringCache[285] ?? Decode(285, 5165, 14);

        public static string GetString286() => StringCache[286] ?? Decode(286, 5179, 22);

        public static string GetString287() => StringCache[287] ?? Decode(287, 5201, 4);

        public static string GetString288() => StringCache[288] ?? Decode(288, 5205, 11);

        public static string GetString289() => StringCache[289] ?? Decode(289, 5216, 18);

        public static string GetString290() => StringCache[290] ?? Decode(290, 5234, 26);

        public static string GetString291() => StringCache[291] ?? Decode(291, 5260, 11);

        public static string GetString292() => StringCache[292] ?? Decode(292, 5271, 12);

        public static string GetString293() => StringCache[293] ?? Decode(293, 5283, 10);

        public static string GetString294() => StringCache[294] ?? Decode(294, 5293, 11);

        public static string GetString295() => StringCache[295] ?? Decode(295, 5304, 10);

        public static string GetString296() => StringCache[296] ?? Decode(296, 5314, 20);

        public static string GetString297() => StringCache[297] ?? Decode(297, 5334, 9);

        public static string GetString298() => StringCache[298] ?? Decode(298, 5343, 11);

        public static string GetString299() => StringCache[299] ?? Decode(299, 5354, 12);

        public static string GetString300() => StringCache[300] ?? Decode(300, 5366, 10);

        public static string GetString301() => StringCache[301] ?? Decode(301, 5376, 10);

        public static string GetString302() => StringCache[302] ?? Decode(302, 5386, 7);

        public static string GetString303() => StringCache[303] ?? Decode(303, 5393, 10);

        public static string GetString304() => StringCache[304] ?? Decode(304, 5403, 14);

        public static string GetString305() => StringCache[305] ?? Decode(305, 5417, 26);

        /// <summary>
        /// 5443 + 13 = 5456, where GetString307 starts; the table continues without gaps from here
        /// to the end.
        /// </summary>
        public static string GetString306() => StringCache[306] ?? Decode(306, 5443, 13);

        public static string GetString307() => StringCache[307] ?? Decode(307, 5456, 11);

        public static string GetString308() => StringCache[308] ?? Decode(308, 5467, 10);

        public static string GetString309() => StringCache[309] ?? Decode(309, 5477, 10);

        public static string GetString310() => StringCache[310] ?? Decode(310, 5487, 14);

        public static string GetString311() => StringCache[311] ?? Decode(311, 5501, 16);

        public static string GetString312() => StringCache[312] ?? Decode(312, 5517, 7);

        public static string GetString313() => StringCache[313] ?? Decode(313, 5524, 23);

        public static string GetString314() => StringCache[314] ?? Decode(314, 5547, 25);

        public static string GetString315() => StringCache[315] ?? Decode(315, 5572, 15);

        public static string GetString316() => StringCache[316] ?? Decode(316, 5587, 23);

        public static string GetString317() => StringCache[317] ?? Decode(317, 5610, 9);

        public static string GetString318() => StringCache[318] ?? Decode(318, 5619, 25);

        public static string GetString319() => StringCache[319] ?? Decode(319, 5644, 22);

        public static string GetString320() => StringCache[320] ?? Decode(320, 5666, 23);

        public static string GetString321() => StringCache[321] ?? Decode(321, 5689, 15);

        public static string GetString322() => StringCache[322] ?? Decode(322, 5704, 18);

        public static string GetString323() => StringCache[323] ?? Decode(323, 5722, 9);

        public static string GetString324() => StringCache[324] ?? Decode(324, 5731, 13);

        public static string GetString325() => StringCache[325] ?? Decode(325, 5744, 17);

        public static string GetString326() => StringCache[326] ?? Decode(326, 5761, 11);

        public static string GetString327() => StringCache[327] ?? Decode(327, 5772, 21);

        public static string GetString328() => StringCache[328] ?? Decode(328, 5793, 23);

        public static string GetString329() => StringCache[329] ?? Decode(329, 5816, 11);

        public static string GetString330() => StringCache[330] ?? Decode(330, 5827, 17);

        public static string GetString331() => StringCache[331] ?? Decode(331, 5844, 14);

        public static string GetString332() => StringCache[332] ?? Decode(332, 5858, 15);

        public static string GetString333() => StringCache[333] ?? Decode(333, 5873, 14);

        public static string GetString334() => StringCache[334] ?? Decode(334, 5887, 16);

        public static string GetString335() => StringCache[335] ?? Decode(335, 5903, 19);

        public static string GetString336() => StringCache[336] ?? Decode(336, 5922, 19);

        public static string GetString337() => StringCache[337] ?? Decode(337, 5941, 9);

        public static string GetString338() => StringCache[338] ?? Decode(338, 5950, 14);

        public static string GetString339() => StringCache[339] ?? Decode(339, 5964, 14);

        public static string GetString340() => StringCache[340] ?? Decode(340, 5978, 23);

        public static string GetString341() => StringCache[341] ?? Decode(341, 6001, 12);

        public static string GetString342() => StringCache[342] ?? Decode(342, 6013, 21);

        public static string GetString343() => StringCache[343] ?? Decode(343, 6034, 14);

        public static string GetString344() => StringCache[344] ?? Decode(344, 6048, 11);

        /// <summary>
        /// 6059 + 39 = 6098, the offset of GetString346.
        /// </summary>
        public static string GetString345() => StringCache[345] ?? Decode(345, 6059, 39);

        public static string GetString346() => StringCache[346] ?? Decode(346, 6098, 29);

        public static string GetString347() => StringCache[347] ?? Decode(347, 6127, 29);

        public static string GetString348() => StringCache[348] ?? Decode(348, 6156, 18);

        public static string GetString349() => StringCache[349] ?? Decode(349, 6174, 25);

        public static string GetString350() => StringCache[350] ?? Decode(350, 6199, 24);

        public static string GetString351() => StringCache[351] ?? Decode(351, 6223, 19);

        /// <summary>
        /// A 35-byte range from 6242, ending at 6277, which GetString353 uses as its start.
        /// </summary>
        public static string GetString352() => StringCache[352] ?? Decode(352, 6242, 35);

        public static string GetString353() => StringCache[353] ?? Decode(353, 6277, 26);

        public static string GetString354() => StringCache[354] ?? Decode(354, 6303, 18);

        public static string GetString355() => StringCache[355] ?? Decode(355, 6321, 27);

        public static string GetString356() => StringCache[356] ?? Decode(356, 6348, 24);

        public static string GetString357() => StringCache[357] ?? Decode(357, 6372, 14);

        public static string GetString358() => StringCache[358] ?? Decode(358, 6386, 13);

        public static string GetString359() => StringCache[359] ?? Decode(359, 6399, 24);

        public static string GetString360() => StringCache[360] ?? Decode(360, 6423, 28);

        public static string GetString361() => StringCache[361] ?? Decode(361, 6451, 26);

        public static string GetString362() => StringCache[362] ?? Decode(362, 6477, 14);

        public static string GetString363() => StringCache[363] ?? Decode(363, 6491, 16);

        public static string GetString364() => StringCache[364] ?? Decode(364, 6507, 26);

        public static string GetString365() => StringCache[365] ?? Decode(365, 6533, 13);

        public static string GetString366() => StringCache[366] ?? Decode(366, 6546, 8);

        public static string GetString367() => StringCache[367] ?? Decode(367, 6554, 20);

        public static string GetString368() => StringCache[368] ?? Decode(368, 6574, 12);

        public static string GetString369() => StringCache[369] ?? Decode(369, 6586, 20);

        public static string GetString370() => StringCache[370] ?? Decode(370, 6606, 19);

        public static string GetString371() => StringCache[371] ?? Decode(371, 6625, 17);

        public static string GetString372() => StringCache[372] ?? Decode(372, 6642, 13);

        public static string GetString373() => StringCache[373] ?? Decode(373, 6655, 24);

        public static string GetString374() => StringCache[374] ?? Decode(374, 6679, 29);

        public static string GetString375() => StringCache[375] ?? Decode(375, 6708, 21);

        public static string GetString376() => StringCache[376] ?? Decode(376, 6729, 16);

        public static string GetString377() => StringCache[377] ?? Decode(377, 6745, 21);

        public static string GetString378() => StringCache[378] ?? Decode(378, 6766, 15);

        public static string GetString379() => StringCache[379] ?? Decode(379, 6781, 13);

        public static string GetString380() => StringCache[380] ?? Decode(380, 6794, 27);

        public static string GetString381() => StringCache[381] ?? Decode(381, 6821, 14);

        /// <summary>
        /// Indexes 382, 383 and 384 are three 18-byte ranges at 6835, 6853 and 6871; 6871 + 18 =
        /// 6889 is GetString385's offset.
        /// </summary>
        public static string GetString382() => StringCache[382] ?? Decode(382, 6835, 18);

        public static string GetString383() => StringCache[383] ?? Decode(383, 6853, 18);

        public static string GetString384() => StringCache[384] ?? Decode(384, 6871, 18);

        public static string GetString385() => StringCache[385] ?? Decode(385, 6889, 37);

        /// <summary>
        /// This is the last range in the table: 6926 + 26 = 6952, the smallest EncryptedData length
        /// at which every accessor here succeeds. With a shorter array, only the accessors whose
        /// ranges run past its end throw; earlier accessors still decode normally.
        /// </summary>
        public static string GetString386() => StringCache[386] ?? Decode(386, 6926, 26);
    }
}

/*
 * Names the per-format tab's columns and icons in one place. Tags and keys are compile-time
 * constants, while headers and widths come from Messages when the class is first used.
 */
using Framework;

namespace DiskDigger
{
    /// <summary>
    /// The per-format tab's column tags, headers and widths, and the icon keys its icon converter
    /// knows. Headers and widths are the flat list's own; the tags and keys are names only.
    /// </summary>
    public static class StringsGen
    {
        /// <summary>
        /// Through nameof, each tag is the text of its own identifier, so COLUMN_TAG_PATH is
        /// "COLUMN_TAG_PATH", and renaming a tag changes its value as well.
        /// </summary>
        public const string COLUMN_TAG_PATH = nameof(COLUMN_TAG_PATH);
        public const string COLUMN_TAG_SIZE = nameof(COLUMN_TAG_SIZE);
        public const string COLUMN_TAG_DATE = nameof(COLUMN_TAG_DATE);
        /// <summary>
        /// These are static readonly rather than const because each value comes from a Messages
        /// call at type initialization. So they can't appear where a constant is required, such as
        /// a case label or an attribute argument.
        /// </summary>
        public static readonly string COLUMN_HEADER_PATH = Messages.@as();
        public static readonly string COLUMN_HEADER_SIZE = Messages.Gf();
        public static readonly string COLUMN_HEADER_DATE = Messages.kv();
        public static readonly string COLUMN_WIDTH_PATH = Messages.ku();
        public static readonly string COLUMN_WIDTH_SIZE = Messages.Lt();
        public static readonly string COLUMN_WIDTH_DATE = Messages.kW();
        /// <summary>
        /// Like the tags, each key is its own name, so the 21 keys are distinct strings.
        /// </summary>
        public const string ICON_KEY_1 = nameof(ICON_KEY_1);
        public const string ICON_KEY_2 = nameof(ICON_KEY_2);
        public const string ICON_KEY_3 = nameof(ICON_KEY_3);
        public const string ICON_KEY_4 = nameof(ICON_KEY_4);
        public const string ICON_KEY_5 = nameof(ICON_KEY_5);
        public const string ICON_KEY_6 = nameof(ICON_KEY_6);
        public const string ICON_KEY_7 = nameof(ICON_KEY_7);
        public const string ICON_KEY_8 = nameof(ICON_KEY_8);
        public const string ICON_KEY_9 = nameof(ICON_KEY_9);
        public const string ICON_KEY_10 = nameof(ICON_KEY_10);
        public const string ICON_KEY_11 = nameof(ICON_KEY_11);
        public const string ICON_KEY_12 = nameof(ICON_KEY_12);
        public const string ICON_KEY_13 = nameof(ICON_KEY_13);
        public const string ICON_KEY_14 = nameof(ICON_KEY_14);
        public const string ICON_KEY_15 = nameof(ICON_KEY_15);
        public const string ICON_KEY_16 = nameof(ICON_KEY_16);
        public const string ICON_KEY_17 = nameof(ICON_KEY_17);
        public const string ICON_KEY_18 = nameof(ICON_KEY_18);
        public const string ICON_KEY_19 = nameof(ICON_KEY_19);
        public const string ICON_KEY_20 = nameof(ICON_KEY_20);
        public const string ICON_KEY_21 = nameof(ICON_KEY_21);
    }
}

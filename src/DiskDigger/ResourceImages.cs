namespace DiskDigger
{
    /// <summary>
    /// Names of the format icons among the program's assets. The art is not shipped, so each
    /// loads as a blank placeholder.
    /// </summary>
    public static class ResourceImages
    {
        public const string Icon1 = nameof(Icon1);
        public const string Icon2 = nameof(Icon2);
        public const string Icon3 = nameof(Icon3);
        public const string Icon4 = nameof(Icon4);
        public const string Icon5 = nameof(Icon5);
        public const string Icon6 = nameof(Icon6);
        public const string Icon7 = nameof(Icon7);
        public const string Icon8 = nameof(Icon8);
        public const string Icon9 = nameof(Icon9);
        public const string Icon10 = nameof(Icon10);
        public const string Icon11 = nameof(Icon11);
        public const string Icon12 = nameof(Icon12);
        public const string Icon13 = nameof(Icon13);
        public const string Icon14 = nameof(Icon14);
        public const string Icon15 = nameof(Icon15);
        public const string IconDefault = nameof(IconDefault);
    }
}

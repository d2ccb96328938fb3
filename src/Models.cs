/*
 * Holds shared display constants: a fixed palette of RGB colors grouped by role (blues, text,
 * surfaces, status, log), plus enums for a check's outcome level and a result's priority.
 */
using System.Drawing;

namespace DraroLio
{
    /// <summary>
    /// Three-argument FromArgb sets alpha to 255, so every color here is fully opaque.
    /// </summary>
    internal static class UiTheme
    {
        public static readonly Color PrimaryBlue = Color.FromArgb(18, 101, 214);
        public static readonly Color DeepBlue = Color.FromArgb(12, 64, 145);
        public static readonly Color LightBlue = Color.FromArgb(239, 246, 255);
        public static readonly Color BorderBlue = Color.FromArgb(181, 211, 249);

        public static readonly Color TextDark = Color.FromArgb(24, 37, 64);
        public static readonly Color MutedText = Color.FromArgb(91, 107, 135);

        public static readonly Color Surface = Color.FromArgb(248, 251, 255);
        public static readonly Color Panel = Color.FromArgb(244, 248, 254);

        public static readonly Color Success = Color.FromArgb(22, 130, 55);
        public static readonly Color Warning = Color.FromArgb(216, 155, 0);
        public static readonly Color Danger = Color.FromArgb(199, 44, 44);
        public static readonly Color Neutral = Color.FromArgb(96, 112, 135);

        public static readonly Color LogBack = Color.FromArgb(16, 31, 56);
        public static readonly Color LogFore = Color.FromArgb(226, 236, 249);
    }

    /// <summary>
    /// Underlying values run Info=0 through Error=3, rising with severity.
    /// </summary>
    public enum CheckStatus
    {
        Info,
        Ok,
        Warning,
        Error
    }

    /// <summary>
    /// Normal is 0, so it is the default value.
    /// </summary>
    public enum ResultPriority
    {
        Normal,
        High
    }
}

/*
 * Lists the application themes; four members carry a Description attribute giving a display name,
 * such as Engineering for VisualStudio2019, and the rest have none.
 */
using System.ComponentModel;

namespace DradaLio.Shared.Themes
{
    public enum ApplicationTheme
    {
        Crystal,

        [Description("Dark")]
        Expression_Dark,

        Fluent,

        Green,

        Material,

        [Description("Blue Office")]
        Office_Blue,

        [Description("Modern Office")]
        Office2019,

        Summer,

        Transparent,

        [Description("Engineering")]
        VisualStudio2019
    }
}

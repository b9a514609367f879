// What the code uses from newer .NET and Mono's class library lacks, filled in here.
namespace System.Runtime.CompilerServices
{
    // Records and init accessors need this type, which net48 does not ship.
    internal static class IsExternalInit { }
}

namespace ValsaVo.Desktop
{
    internal static class MonoCompat
    {
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> source, IComparer<T> comparer) => source.OrderBy(x => x, comparer);

        extension(TextBox box)
        {
            // Mono's TextBox draws no cue banner, so the hint is a grey label inside the box,
            // shown while the box is empty.
            public string PlaceholderText
            {
                set
                {
                    var hint = new Label { Text = value, ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
            }
        }
    }
}

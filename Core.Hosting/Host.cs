/*
 * Names the three kinds of host: WinForms, Wpf and Console.
 */
namespace Core.Hosting
{
    public enum Host
    {
        WinForms,

        Wpf,

        Console
    }
}

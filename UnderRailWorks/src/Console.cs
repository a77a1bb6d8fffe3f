/*
 * Holds data for add-ons: a console command's name, help text and mod, and a cancellable console
 * line whose text can be changed.
 */
namespace UnderRailWorks
{
    public sealed class ConsoleCommand
    {
        internal ConsoleCommand() { }
        public string Name { get; internal set; }
        public string Help { get; internal set; }
        public string Mod { get; internal set; }
    }

    public sealed class ConsoleLine : Cancellable
    {
        internal ConsoleLine() { }
        public string Line { get; set; }
    }
}

/*
 * The README's example mod: a WorksMod class whose Load adds the console command hello.
 */
using UnderRailWorks;

public class HelloMod : WorksMod
{
    public override void Load()
    {
        Commands.Add(this, "hello", "hello [name]: says hello",
            run => "Hello, " + (run.Count > 0 ? string.Join(" ", run.ToArray()) : "Underrail") + "!");
        Log.Write("ready");
    }
}

/*
 * Build tool of the stand-in game (not part of the game): the game's obfuscated types have a field
 * and a method of one name, or members that differ only in return type, which C# can't declare.
 * The stand-in declares such a member under another name with [GameName("a")], and this tool,
 * run on underrail.exe after it is built, gives it the game's name and drops the attribute.
 */
using System;
using System.Linq;
using Mono.Cecil;

static class Program
{
    static int Main(string[] args)
    {
        var file = args[0];
        var module = ModuleDefinition.ReadModule(file, new ReaderParameters { ReadWrite = true, InMemory = true });
        int renamed = 0;
        foreach (var type in module.GetTypes())
            foreach (var member in type.Fields.Cast<IMemberDefinition>().Concat(type.Methods).Concat(type.Properties))
            {
                var attribute = member.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == "GameNameAttribute");
                if (attribute == null) continue;
                member.Name = (string)attribute.ConstructorArguments[0].Value;
                member.CustomAttributes.Remove(attribute);
                renamed++;
            }
        module.Write(file);
        Console.WriteLine("stand-in: " + renamed + " members given the game's names in " + file);
        return 0;
    }
}

/*
 * Build tool of the stand-in game (not part of the game): the game's obfuscated types have a field
 * and a method of one name, or members that differ only in return type, which C# can't declare.
 * The stand-in declares such a member under another name with [GameName("a")], and this tool,
 * run on underrail.exe after it is built, gives it the game's name and drops the attribute. Uses
 * of it through a generic type's instance take the new name too.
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
        // Uses through a generic type's instance name the member: each use in a method body is
        // matched, before the renaming, with the member of its type that has that name (and as
        // many parameters).
        var uses = module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions)
            .Select(i => i.Operand is MethodSpecification ? ((MethodSpecification)i.Operand).ElementMethod : i.Operand as MemberReference).Where(r => r != null && !(r is IMemberDefinition) && r.DeclaringType != null && r.DeclaringType.GetElementType().Scope == module)
            .Select(r => new { Use = r, Type = module.GetType(r.DeclaringType.GetElementType().FullName) }).Where(u => u.Type != null)
            .Select(u => new { u.Use, Member = (IMemberDefinition)u.Type.Fields.FirstOrDefault(f => u.Use is FieldReference && f.Name == u.Use.Name)
                ?? u.Type.Methods.FirstOrDefault(m => m.Name == u.Use.Name && u.Use is MethodReference && m.Parameters.Count == ((MethodReference)u.Use).Parameters.Count) })
            .Where(u => u.Member != null).ToList();
        foreach (var type in module.GetTypes())
            foreach (var member in type.Fields.Cast<IMemberDefinition>().Concat(type.Methods).Concat(type.Properties))
            {
                var attribute = member.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == "GameNameAttribute");
                if (attribute == null) continue;
                member.Name = (string)attribute.ConstructorArguments[0].Value;
                member.CustomAttributes.Remove(attribute);
                renamed++;
            }
        foreach (var u in uses) u.Use.Name = u.Member.Name;
        module.Write(file);
        Console.WriteLine("stand-in: " + renamed + " members given the game's names in " + file);
        return 0;
    }
}

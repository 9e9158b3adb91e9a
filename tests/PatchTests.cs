/*
 * Reads assembly_valheim.dll fresh from the test output folder for each test and runs
 * DorleTecPatcher.Patch on it. The result is then checked either by counting methods through Cecil
 * or by loading the patched bytes and calling the four-parameter overloads by reflection. Reading
 * a fresh copy keeps one test's removals and repeated patching from reaching another.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Xunit;

public class PatchTests
{
    static AssemblyDefinition ReadStandIn() =>
        AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, "assembly_valheim.dll"));

    static Assembly Load(AssemblyDefinition assembly)
    {
        // Writing to memory and loading those bytes lets reflection see the added overloads
        // without a file on disk.
        var bytes = new MemoryStream();
        assembly.Write(bytes);
        return Assembly.Load(bytes.ToArray());
    }

    static int OldOverloads(AssemblyDefinition assembly, string type, string method, int count) =>
        assembly.MainModule.GetType(type).Methods.Count(m => m.Name == method && m.Parameters.Count == count);

    [Fact]
    public void OldSignaturesForwardWithDefaults()
    {
        var assembly = ReadStandIn();
        DorleTecPatcher.Patch(assembly);
        var game = Load(assembly);

        var character = game.GetType("Character");
        var messageType = game.GetType("MessageHud+MessageType");
        var message = character.GetMethod("Message", new[] { messageType, typeof(string), typeof(int), game.GetType("UnityEngine.Sprite") });
        var center = Enum.ToObject(messageType, 2);
        // Message(Center, "hi", 3, null) forwards with priority's default of 7, and the null
        // Sprite prints as empty, giving "Center|hi|3||7".
        Assert.Equal("Center|hi|3||7", message.Invoke(Activator.CreateInstance(character), new[] { center, "hi", 3, null }));

        var seman = game.GetType("SEMan");
        var add = seman.GetMethod("AddStatusEffect", new[] { typeof(int), typeof(bool), typeof(int), typeof(float) });
        // The missing long arrives as 0 and 4f prints as 4, so the result is "5|True|2|4|0".
        Assert.Equal("5|True|2|4|0", add.Invoke(Activator.CreateInstance(seman), new object[] { 5, true, 2, 4f }));
    }

    [Fact]
    public void PatchingTwiceLeavesOneOldOverload()
    {
        var assembly = ReadStandIn();
        DorleTecPatcher.Patch(assembly);
        DorleTecPatcher.Patch(assembly);

        // A second Patch must not add another four-parameter overload beside the first.
        Assert.Equal(1, OldOverloads(assembly, "Character", "Message", 4));
        Assert.Equal(1, OldOverloads(assembly, "SEMan", "AddStatusEffect", 4));
    }

    [Fact]
    public void RowWithoutTypeOrLongerMethodIsSkipped()
    {
        var noCharacter = ReadStandIn();
        // With Character gone, its row is skipped, yet the SEMan row is still patched.
        noCharacter.MainModule.Types.Remove(noCharacter.MainModule.GetType("Character"));
        DorleTecPatcher.Patch(noCharacter);
        Assert.Equal(1, OldOverloads(noCharacter, "SEMan", "AddStatusEffect", 4));

        var noLongerAdd = ReadStandIn();
        var seman = noLongerAdd.MainModule.GetType("SEMan");
        seman.Methods.Remove(seman.Methods.Single(m => m.Name == "AddStatusEffect"));
        DorleTecPatcher.Patch(noLongerAdd);
        Assert.Equal(1, OldOverloads(noLongerAdd, "Character", "Message", 4));
    }
}

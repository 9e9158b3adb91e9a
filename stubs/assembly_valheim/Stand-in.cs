// Stand-in for the game's assembly, not the game's code: only what DorleTecPatcher's Shims rows
// name, in the newer, longer form that Patch forwards to. Each method returns all it got.
namespace UnityEngine
{
    public class Sprite { }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Character
{
    public virtual string Message(MessageHud.MessageType type, string text, int amount, UnityEngine.Sprite icon, int priority = 7)
    {
        return type + "|" + text + "|" + amount + "|" + icon + "|" + priority;
    }
}

public class SEMan
{
    public string AddStatusEffect(int hash, bool reset, int level, float power, long extra)
    {
        return hash + "|" + reset + "|" + level + "|" + power + "|" + extra;
    }
}

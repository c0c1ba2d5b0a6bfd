/*
 * ToolGroup holds several tools under one key and remembers which of them is current.
 */
using System.Windows.Input;

namespace IxtaTor.Tools;

// ---------------- tool groups sharing one shortcut key ----------------
public sealed class ToolGroup
{
    public string Id;
    public Tool[] Tools;
    public Tool Current;
    public Key Key;
    public ToolGroup(string id, Key key, params Tool[] tools)
    {
        Id = id;
        Key = key;
        Tools = tools;
        // The first tool is current at construction; an empty tools array throws here.
        Current = tools[0];
    }
}

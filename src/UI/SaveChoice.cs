/*
 * Answers to a save prompt: save, discard changes, or cancel.
 */
namespace IxtaTor.UI;

public enum SaveChoice
{
    Save,
    DontSave,
    Cancel,
}

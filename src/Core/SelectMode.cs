/*
 * Ways a new selection combines with the existing one.
 */
namespace IxtaTor.Core;

public enum SelectMode
{
    New,
    Add,
    Subtract,
    Intersect,
}

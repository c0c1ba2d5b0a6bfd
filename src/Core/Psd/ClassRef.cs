/*
 * Holds a class reference as a display name plus class identifier.
 */
namespace IxtaTor.Core.Psd;

public sealed record ClassRef(string Name, string ClassId);

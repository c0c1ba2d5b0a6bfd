/*
 * Records pairing a unit with a double, and a type with a value.
 */
namespace IxtaTor.Core.Psd;

public sealed record UnitFloat(string Unit, double Value);
public sealed record EnumValue(string Type, string Value);

/*
 * Holds one runtime value as a tagged record, where Kind says which single field carries the data.
 * Null, True and False are shared instances. FromBoolean hands those back instead of allocating,
 * so changing a field on one of them would change it for every holder.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

/// <summary>
/// A runtime value. Only the field that belongs to Kind is meaningful.
/// </summary>
internal sealed class CbValue
{
    internal static readonly CbValue Null = new CbValue { Kind = CbValueKind.Null };
    internal static readonly CbValue True = new CbValue { Kind = CbValueKind.Boolean, Boolean = true };
    internal static readonly CbValue False = new CbValue { Kind = CbValueKind.Boolean, Boolean = false };
    internal CbValueKind Kind;
    internal BigInteger Integer;
    internal double Float;
    internal bool Boolean;
    internal string String;
    internal List<CbValue> Array;

    internal static CbValue FromString(string value)
    {
        // A null string becomes the empty string, so values built here always have a non-null
        // String.
        return new CbValue { Kind = CbValueKind.String, String = value ?? "" };
    }

    internal static CbValue FromBoolean(bool value)
    {
        return value ? True : False;
    }

    internal static CbValue FromInteger(BigInteger value)
    {
        return new CbValue { Kind = CbValueKind.Integer, Integer = value };
    }

    internal static CbValue FromFloat(double value)
    {
        return new CbValue { Kind = CbValueKind.Float, Float = value };
    }

    internal static CbValue FromArray(List<CbValue> values)
    {
        // A null list becomes a new empty list. A non-null list is stored by reference, not
        // copied, so later changes to that list show up in the value.
        return new CbValue { Kind = CbValueKind.Array, Array = values ?? new List<CbValue>() };
    }
}

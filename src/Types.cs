/*
 * Defines the type model and some x86-64 constants. Scalar and placeholder types are shared Ty
 * singletons. TypeTable builds list and dict types, interned by kind and element id. It also
 * builds record types tied to a FormInfo, whose FieldInfo entries give each field's offset and
 * type. Reg and Cc list the x86-64 registers and condition codes.
 */
namespace Lorlevio;

public enum K
{
    Int, Dec, Str, Bool,
    List, Dict, Rec,
    EmptyList, EmptyDict,
    Nobody, Nothing,
}

public sealed class FormInfo
{
    public List<FieldInfo> Fields = new();
    public int Line;
    public Ty Type;
    public string Name = "";
}
public sealed class FieldInfo { public int Offset; public string Name = ""; public Ty Ty; }

/// <summary>
/// The order follows x86-64 register numbering, so each member's value is its 3-bit encoding, from
/// RAX=0 to RDI=7.
/// </summary>
public enum Reg { RAX, RCX, RDX, RBX, RSP, RBP, RSI, RDI }
// SSE register numbers, taken by Asm's SSE methods as int.
public static class Xmm { public const int XMM0 = 0, XMM1 = 1; }
/// <summary>
/// The values match the x86 condition-code field used in Jcc, SETcc and CMOVcc encodings.
/// </summary>
public enum Cc : byte {
    B = 2, AE = 3, BE = 6, A = 7, S = 8, E = 4, NE = 5, NS = 9, P = 10, NP = 11,
    L = 12, GE = 13, LE = 14, G = 15
}

public sealed class Ty
{
    public readonly K Kind;
    public readonly Ty? Elem;       // for List/Dict
    public readonly FormInfo? Form; // for Rec
    public readonly int Id;         // unique id for hashing

    internal Ty(K kind, int id, Ty? elem = null, FormInfo? form = null)
    {
        Kind = kind; Id = id; Elem = elem; Form = form;
    }

    // Singleton helpers
    public static readonly Ty Int = new(K.Int, 0);
    public static readonly Ty Dec = new(K.Dec, 1);
    public static readonly Ty Str = new(K.Str, 2);
    public static readonly Ty Bool = new(K.Bool, 3);
    public static readonly Ty EmptyList = new(K.EmptyList, 4);
    public static readonly Ty EmptyDict = new(K.EmptyDict, 5);
    public static readonly Ty Nobody = new(K.Nobody, 6);
    public static readonly Ty Nothing = new(K.Nothing, 7);

    public bool IsNum => Kind is K.Int or K.Dec;
    public bool IsContainer => Kind is K.List or K.Dict or K.Rec;
    public bool IsUnsure => Kind is K.EmptyList or K.EmptyDict or K.Nobody;
}

public sealed class TypeTable
{
    /// <summary>
    /// Starts at 100 so that generated ids never collide with the singleton ids 0 to 7.
    /// </summary>
    private int next = 100;
    private readonly Dictionary<(K, int), Ty> cache = new();

    /// <summary>
    /// Interns types, so ListOf(Ty.Int) called twice returns the same instance, keyed by (K.List,
    /// 0).
    /// </summary>
    private Ty Make(K kind, Ty elem)
    {
        if (!cache.TryGetValue((kind, elem.Id), out var t))
        {
            t = new Ty(kind, next++, elem);
            cache[(kind, elem.Id)] = t;
        }
        return t;
    }
    public Ty ListOf(Ty elem) => Make(K.List, elem);
    public Ty DictOf(Ty elem) => Make(K.Dict, elem);
    /// <summary>
    /// Not cached, so each call yields a distinct Ty with a fresh id, even for the same form.
    /// </summary>
    public Ty RecOf(FormInfo form) => new Ty(K.Rec, next++, null, form);
}

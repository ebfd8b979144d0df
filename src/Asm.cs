/*
 * Builds an x86-64 code image in Code and a data image in Data, with one instruction per method
 * call. Any instruction that refers to a label, the data section, the arena or an import slot is
 * written with a zero rel32, and its position is recorded in jumps, dataRefs or iatRefs. A label
 * may be bound before or after the jumps that use it. Link runs once all code is emitted and the
 * section addresses are known, and replaces each recorded field with the distance from the end of
 * that field to its target.
 */
namespace Lorlevio;

/// <summary>A jump target; Pos stays -1 until the label is bound.</summary>
public class Label
{
    public int Pos = -1;
}

/// <summary>
/// A tiny x86-64 assembler: emits machine code bytes, collects data, and patches
/// jumps, data references and import slots once the final addresses are known.
/// </summary>
public class Asm
{
    public const int ArenaSize = 32 * 1024 * 1024;

    public readonly List<byte> Code = new();
    public readonly List<byte> Data = new();
    /// <summary>
    /// Each entry pairs the offset of a 4-byte displacement field in Code with the label it must
    /// reach; Jmp, Jcc, Call and LeaLabel all add to it.
    /// </summary>
    private readonly List<(int at, Label target)> jumps = new();
    /// <summary>
    /// off is a byte offset into Data, or into the arena when arena is true; either becomes an
    /// absolute address only in Link.
    /// </summary>
    private readonly List<(int at, int off, bool arena)> dataRefs = new();
    /// <summary>
    /// Fields for indirect calls through import slots; Link asks its iatAddr callback for each
    /// slot's absolute address.
    /// </summary>
    private readonly List<(int at, int slot)> iatRefs = new();
    /// <summary>
    /// Maps each string already placed by Str to its offset, so a repeated literal reuses one copy.
    /// </summary>
    private readonly Dictionary<string, int> strings = new();

    public int Pos => Code.Count;

    public void Bind(Label l) => l.Pos = Pos;
    public void Raw(params byte[] b) => Code.AddRange(b);
    private void I32(int v) => Code.AddRange(BitConverter.GetBytes(v));
    private void I64(long v) => Code.AddRange(BitConverter.GetBytes(v));
    /// <summary>
    /// Packs mod into bits 7-6, reg into 5-3 and rm into 2-0; mod 3 means register-direct, e.g.
    /// ModRM(3, 0, 1) = 0xC0 | 0x00 | 0x01 = 0xC1. Only the 0x48 REX.W prefix is ever written, with
    /// no REX.R or REX.B, so register numbers must fit in three bits.
    /// </summary>
    private static byte ModRM(int mod, int reg, int rm) => (byte)(mod << 6 | reg << 3 | rm);

    // REX.W + op + register-to-register ModRM
    private void RR(byte op, Reg reg, Reg rm) => Raw(0x48, op, ModRM(3, (int)reg, (int)rm));

    /// <summary>
    /// In the 0x89, 0x01, 0x29, 0x31, 0x09 and 0x21 forms, reg is the source and rm the
    /// destination, so RR gets the arguments swapped; Cmp and Test likewise put the right operand
    /// in reg.
    /// </summary>
    public void Mov(Reg dst, Reg src) => RR(0x89, src, dst);
    public void Add(Reg dst, Reg src) => RR(0x01, src, dst);
    public void Sub(Reg dst, Reg src) => RR(0x29, src, dst);
    public void Xor(Reg dst, Reg src) => RR(0x31, src, dst);
    public void Or(Reg dst, Reg src) => RR(0x09, src, dst);
    public void And(Reg dst, Reg src) => RR(0x21, src, dst);
    public void Cmp(Reg left, Reg right) => RR(0x39, right, left);
    public void Test(Reg a, Reg b) => RR(0x85, b, a);
    /// <summary>
    /// 0F AF is the reverse form, where reg is the destination, so dst goes first here.
    /// </summary>
    public void Imul(Reg dst, Reg src) => Raw(0x48, 0x0F, 0xAF, ModRM(3, (int)dst, (int)src));
    /// <summary>
    /// In the 0xF7 group the reg field picks the operation: 3 is NEG, 6 unsigned DIV and 7 signed
    /// IDIV. DIV and IDIV divide RDX:RAX by r, quotient to RAX and remainder to RDX; Cqo
    /// sign-extends RAX into RDX for IDIV.
    /// </summary>
    public void Neg(Reg r) => Raw(0x48, 0xF7, ModRM(3, 3, (int)r));
    public void Div(Reg r) => Raw(0x48, 0xF7, ModRM(3, 6, (int)r));
    public void Idiv(Reg r) => Raw(0x48, 0xF7, ModRM(3, 7, (int)r));
    public void Cqo() => Raw(0x48, 0x99);
    public void Push(Reg r) => Raw((byte)(0x50 + (int)r));
    public void Pop(Reg r) => Raw((byte)(0x58 + (int)r));
    public void Ret() => Raw(0xC3);
    public void Leave() => Raw(0xC9);
    public void Syscall() => Raw(0x0F, 0x05);

    public void MovImm(Reg r, long v)
    {
        // Values that fit a sign-extended 32-bit immediate take the 7-byte C7 /0 form; others take
        // the 10-byte B8+r form, e.g. 5 needs 7 bytes but 0x1_0000_0000 needs 10.
        if (v >= int.MinValue && v <= int.MaxValue)
        {
            Raw(0x48, 0xC7, ModRM(3, 0, (int)r));
            I32((int)v);
            return;
        }
        Raw(0x48, (byte)(0xB8 + (int)r));
        I64(v);
    }

    public void AddImm(Reg r, int v) { Raw(0x48, 0x81, ModRM(3, 0, (int)r)); I32(v); }
    public void SubImm(Reg r, int v) { Raw(0x48, 0x81, ModRM(3, 5, (int)r)); I32(v); }
    /// <summary>
    /// The 0x83 forms carry one byte that the CPU sign-extends, so 0x80 to 0xFF act as negative
    /// values; AddImm and SubImm use 0x81 with a full 32-bit immediate.
    /// </summary>
    public void XorImm8(Reg r, byte v) => Raw(0x48, 0x83, ModRM(3, 6, (int)r), v);
    public void OrImm8(Reg r, byte v) => Raw(0x48, 0x83, ModRM(3, 1, (int)r), v);
    public void CmpImm8(Reg r, byte v) => Raw(0x48, 0x83, ModRM(3, 7, (int)r), v);
    public void Shl(Reg r, byte n) => Raw(0x48, 0xC1, ModRM(3, 4, (int)r), n);
    public void Shr(Reg r, byte n) => Raw(0x48, 0xC1, ModRM(3, 5, (int)r), n);
    public void Sar(Reg r, byte n) => Raw(0x48, 0xC1, ModRM(3, 7, (int)r), n);
    public void Inc(Reg r) => Raw(0x48, 0xFF, ModRM(3, 0, (int)r));
    public void Dec(Reg r) => Raw(0x48, 0xFF, ModRM(3, 1, (int)r));
    public void Btr(Reg r, byte bit) => Raw(0x48, 0x0F, 0xBA, ModRM(3, 6, (int)r), bit);
    public void Btc(Reg r, byte bit) => Raw(0x48, 0x0F, 0xBA, ModRM(3, 7, (int)r), bit);
    /// <summary>
    /// 0xD0 | r is ModRM mod 3 with reg 2, the FF /2 indirect call through a register.
    /// </summary>
    public void CallReg(Reg r) => Raw(0xFF, (byte)(0xD0 | (int)r));

    // sub rsp, imm32 with the immediate left to patch; returns where the immediate sits
    public int SubRspPatchable()
    {
        // The returned offset points at four zero bytes that PatchI32 can overwrite once the frame
        // size is known.
        Raw(0x48, 0x81, 0xEC);
        int at = Pos;
        I32(0);
        return at;
    }

    public void PatchI32(int at, int v)
    {
        byte[] bytes = BitConverter.GetBytes(v);
        // Overwrites four existing bytes in BitConverter order, which is little-endian on x86-64
        // hosts; at + 3 must already lie within Code.
        for (int i = 0; i < 4; i++) Code[at + i] = bytes[i];
    }

    public void LoadRbp(Reg r, int disp) { Raw(0x48, 0x8B, ModRM(2, (int)r, 5)); I32(disp); }
    public void StoreRbp(int disp, Reg r) { Raw(0x48, 0x89, ModRM(2, (int)r, 5)); I32(disp); }

    // setcc al, then movzx rax, al
    public void SetCc(Cc cc)
    {
        // 0F 90+cc with ModRM 0xC0 writes 0 or 1 into AL, and the movzx clears the rest of RAX, so
        // the result always ends up in RAX.
        Raw(0x0F, (byte)(0x90 + (int)cc), 0xC0);
        Raw(0x48, 0x0F, 0xB6, 0xC0);
    }

    /// <summary>
    /// The rel32 is the last part of each of these instructions, so target minus the end of the
    /// field, as Link computes it, is the CPU's displacement from the next instruction.
    /// </summary>
    public void Jmp(Label l) { Raw(0xE9); jumps.Add((Pos, l)); I32(0); }
    public void Jcc(Cc cc, Label l) { Raw(0x0F, (byte)(0x80 + (int)cc)); jumps.Add((Pos, l)); I32(0); }
    public void Call(Label l) { Raw(0xE8); jumps.Add((Pos, l)); I32(0); }
    public void CallIat(int slot) { Raw(0xFF, 0x15); iatRefs.Add((Pos, slot)); I32(0); }

    public void LeaLabel(Reg r, Label l)
    {
        // mod 0 with rm 5 is RIP-relative in 64-bit mode, so this loads the absolute address of a
        // code position.
        Raw(0x48, 0x8D, ModRM(0, (int)r, 5));
        jumps.Add((Pos, l));
        I32(0);
    }

    // RIP-relative access into the data section
    public void RipMem(byte op, Reg r, int dataOff)
    {
        // op picks the instruction: 0x8D lea, 0x8B load, 0x89 store, 0x3B compare. None of these
        // has a trailing immediate, so the rel32 still ends the instruction.
        Raw(0x48, op, ModRM(0, (int)r, 5));
        dataRefs.Add((Pos, dataOff, false));
        I32(0);
    }
    public void LeaData(Reg r, int dataOff) => RipMem(0x8D, r, dataOff);
    public void LoadData(Reg r, int off) => RipMem(0x8B, r, off);
    public void StoreData(int off, Reg r) => RipMem(0x89, r, off);
    public void CmpRegData(Reg r, int off) => RipMem(0x3B, r, off);

    // RIP-relative address into the arena
    public void LeaArena(Reg r, int addend = 0)
    {
        Raw(0x48, 0x8D, ModRM(0, (int)r, 5));
        // Flagged as arena so that Link adds the addend to arenaAddr instead of dataAddr.
        dataRefs.Add((Pos, addend, true));
        I32(0);
    }

    private void MemOperand(int reg, Reg b, int disp)
    {
        // With mod 0, rm 5 means RIP-relative rather than RBP, so an RBP base with no displacement
        // goes to the disp8 form as [rbp+0]. Displacements from -128 to 127 take one byte, e.g. 16
        // gives mod 1 then 0x10; others take four.
        if (disp == 0 && b != Reg.RBP)
        {
            Raw(ModRM(0, reg, (int)b));
            return;
        }
        if (disp >= sbyte.MinValue && disp <= sbyte.MaxValue)
        {
            Raw(ModRM(1, reg, (int)b), (byte)disp);
            return;
        }
        Raw(ModRM(2, reg, (int)b));
        I32(disp);
    }

    public void Load(Reg dst, Reg b, int disp = 0) { Raw(0x48, 0x8B); MemOperand((int)dst, b, disp); }
    public void Store(Reg b, int disp, Reg src) { Raw(0x48, 0x89); MemOperand((int)src, b, disp); }
    public void LeaMem(Reg dst, Reg b, int disp) { Raw(0x48, 0x8D); MemOperand((int)dst, b, disp); }

    // [b + idx*8]
    public void LoadIdx(Reg dst, Reg b, Reg idx) =>
        Raw(0x48, 0x8B, ModRM(0, (int)dst, 4), (byte)(0xC0 | (int)idx << 3 | (int)b));
    /// <summary>
    /// rm 4 adds a SIB byte: 0xC0 sets scale 8, with idx in bits 5-3 and b in bits 2-0, encoding [b
    /// + idx*8] for both LoadIdx and this store.
    /// </summary>
    public void StoreIdx(Reg b, Reg idx, Reg src) =>
        Raw(0x48, 0x89, ModRM(0, (int)src, 4), (byte)(0xC0 | (int)idx << 3 | (int)b));

    /// <summary>
    /// XMM registers are plain numbers here; MOVQ moves the raw 64 bits between a general and an
    /// XMM register with no conversion.
    /// </summary>
    public void MovqToXmm(int x, Reg r) => Raw(0x66, 0x48, 0x0F, 0x6E, ModRM(3, x, (int)r));
    public void MovqFromXmm(Reg r, int x) => Raw(0x66, 0x48, 0x0F, 0x7E, ModRM(3, x, (int)r));
    public void Sd(byte op, int dst, int src) => Raw(0xF2, 0x0F, op, ModRM(3, dst, src));
    public void Ucomisd(int x, int y) => Raw(0x66, 0x0F, 0x2E, ModRM(3, x, y));
    public void Cvtsi2sd(int x, Reg r) => Raw(0xF2, 0x48, 0x0F, 0x2A, ModRM(3, x, (int)r));
    public void Cvttsd2si(Reg r, int x) => Raw(0xF2, 0x48, 0x0F, 0x2C, ModRM(3, (int)r, x));
    public void Roundsd(int dst, int src, byte mode) => Raw(0x66, 0x0F, 0x3A, 0x0B, ModRM(3, dst, src), mode);

    public void SdData(byte op, int x, int dataOff)
    {
        // The F2 0F form of Sd but with a RIP-relative data operand, resolved through dataRefs;
        // LoadSdData uses 0x10, the MOVSD load.
        Raw(0xF2, 0x0F, op, ModRM(0, x, 5));
        dataRefs.Add((Pos, dataOff, false));
        I32(0);
    }

    public void UcomisdData(int x, int dataOff)
    {
        Raw(0x66, 0x0F, 0x2E, ModRM(0, x, 5));
        dataRefs.Add((Pos, dataOff, false));
        I32(0);
    }

    public void LoadSdData(int x, int dataOff) => SdData(0x10, x, dataOff);

    public int DataBytes(byte[] b)
    {
        int off = Data.Count;
        Data.AddRange(b);
        return off;
    }

    // A string in the data section: 8-byte aligned, length as 64 bits, UTF-8 bytes, then a 0.
    // Equal strings share one copy.
    public int Str(string s)
    {
        // The returned offset is that of the length field. E.g. Str("hi") with Data.Count 5 pads
        // three zeros, returns 8 and writes 8 length bytes, 'h', 'i' and 0, leaving Data.Count at
        // 19; a second Str("hi") returns 8 and writes nothing.
        if (strings.TryGetValue(s, out int existing)) return existing;
        while (Data.Count % 8 != 0) Data.Add(0);
        int off = Data.Count;
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
        Data.AddRange(BitConverter.GetBytes((long)bytes.Length));
        Data.AddRange(bytes);
        Data.Add(0);
        strings[s] = off;
        return off;
    }

    public void Link(long codeAddr, long dataAddr, long arenaAddr, Func<int, long> iatAddr)
    {
        foreach (var (at, target) in jumps)
        {
            // A jump field at offset 10 to a label bound at 30 gets 30 - 14 = 16; any label still
            // unbound at this point throws.
            if (target.Pos < 0) throw new InvalidOperationException("Compiler bug: unbound label");
            PatchI32(at, target.Pos - (at + 4));
        }
        foreach (var (at, off, arena) in dataRefs)
            PatchI32(at, (int)((arena ? arenaAddr : dataAddr) + off - (codeAddr + at + 4L)));
        foreach (var (at, slot) in iatRefs)
            PatchI32(at, (int)(iatAddr(slot) - (codeAddr + at + 4L)));
    }
}

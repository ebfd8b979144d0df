namespace Lorlevio;

public static class ElfWriter
{
    public static byte[] Build(Asm a, int entry)
    {
        int codeOff = 256;                       // leave header room
        // Data starts on the next 4096 boundary in both file offset and address, so offset and
        // vaddr stay congruent modulo p_align.
        int dataOff = Util.Align(codeOff + a.Code.Count, 4096);
        int bssSize = Util.Align(a.Data.Count, 16);

        // Bss begins after the data rounded up to 16, so it never overlaps the initialized data.
        a.Link(0x400000L + codeOff, 0x400000L + dataOff, 0x400000L + dataOff + bssSize, null);

        var m = new MemoryStream();
        var w = new BinaryWriter(m);

        // e_ident
        w.Write(new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F',
                             2, 1, 1, 0, 0,0,0,0,0,0,0,0 });
        w.Write((ushort)2);                      // ET_EXEC
        w.Write((ushort)62);                     // EM_X86_64
        w.Write(1u);                             // version
        // 0x400100 is the base 0x400000 plus codeOff 256, so entry is an offset into the code
        // bytes.
        w.Write(0x400100UL + (ulong)entry);      // e_entry
        w.Write(64UL);                           // e_phoff
        w.Write(0UL);                            // e_shoff
        w.Write(0u);                             // e_flags
        w.Write((ushort)64);                     // e_ehsize
        w.Write((ushort)56);                     // e_phentsize
        w.Write((ushort)2);                      // e_phnum
        w.Write((ushort)64);                     // e_shentsize
        w.Write((ushort)0);                      // e_shnum
        w.Write((ushort)0);                      // e_shstrndx

        long codeEnd = codeOff + a.Code.Count;

        // program header 0: code, R+X
        w.Write(1u);                             // PT_LOAD
        w.Write(5u);                             // PF_R | PF_X
        // The first segment maps from file offset 0, so the ELF headers are loaded together with
        // the code.
        w.Write(0UL);                            // p_offset
        w.Write(0x400000UL);                     // p_vaddr
        w.Write(0x400000UL);                     // p_paddr
        w.Write((ulong)codeEnd);                 // p_filesz
        w.Write((ulong)codeEnd);                 // p_memsz
        w.Write(4096UL);                         // p_align

        // program header 1: data + bss, R+W
        w.Write(1u);                             // PT_LOAD
        w.Write(6u);                             // PF_R | PF_W
        w.Write((ulong)dataOff);                 // p_offset
        w.Write(0x400000UL + (ulong)dataOff);    // p_vaddr
        w.Write(0x400000UL + (ulong)dataOff);    // p_paddr
        w.Write((ulong)a.Data.Count);            // p_filesz
        // Memory past p_filesz is zero-filled by the loader, so bss and the stack cost no file
        // bytes.
        w.Write((ulong)(bssSize + 0x2000000));   // p_memsz - room for a 32 MB stack
        w.Write(4096UL);                         // p_align

        // The two headers take 64 + 2 * 56 = 176 bytes, which fits under codeOff = 256.
        Util.PadTo(w, codeOff);
        w.Write(a.Code.ToArray());
        Util.PadTo(w, dataOff);
        w.Write(a.Data.ToArray());
        return m.ToArray();
    }
}

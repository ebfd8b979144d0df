namespace Lorlevio;

public static class PeWriter
{
    private static readonly string[] Imports =
        { "GetStdHandle", "WriteFile", "ExitProcess", "ReadFile" };

    /// <summary>
    /// Lays out .text at RVA 0x1000 and one .data section holding user data, import tables,
    /// hint/name entries and the DLL name, in that order.
    /// </summary>
    public static byte[] Build(Asm a, int entry)
    {
        int textRva = 0x1000;
        int textRawSize = Util.Align(a.Code.Count, 0x1000);
        // .data follows .text rounded to the section alignment, e.g. 0x1234 bytes of code put
        // .data at RVA 0x3000.
        int dataRva = textRva + textRawSize;

        // --- .data : user data followed by the import tables ---
        var data = new List<byte>(a.Data);
        while (data.Count % 8 != 0) data.Add(0);          // import tables are 8-byte aligned
        int dataSize = data.Count;
        int idataOff = dataSize;                          // import descriptor
        // A descriptor is 20 bytes, and the zeroed terminator adds 20 more.
        int intOff   = idataOff + 40;                     // one descriptor + null
        // Each thunk is 8 bytes, plus a zero entry that ends the list.
        int iatOff   = intOff + 8 * (Imports.Length + 1);
        int hintsOff = iatOff + 8 * (Imports.Length + 1);

        var hints = new List<byte>();
        var entries = new List<int>();                    // per-import hint/name RVA
        foreach (var imp in Imports)
        {
            // Hint/name RVAs are recorded before the entry is appended, so each one points at that
            // entry's start.
            entries.Add(dataRva + hintsOff + hints.Count);
            // Every hint is written as zero.
            hints.AddRange(new byte[2]);
            hints.AddRange(System.Text.Encoding.ASCII.GetBytes(imp));
            hints.Add(0);
            // Each entry is padded to an even length so the next one starts 2-byte aligned.
            if (hints.Count % 2 != 0) hints.Add(0);
        }
        int dllNameOff = hintsOff + hints.Count;
        byte[] dllName = System.Text.Encoding.ASCII.GetBytes("KERNEL32.dll\0");
        int dataEnd = Util.Align(dllNameOff + dllName.Length, 16);

        // Fix up the code's import references now that we know the addresses.
        a.Link(textRva, dataRva, dataRva + dataEnd, i => dataRva + iatOff + 8L * i);

        // import directory descriptor
        var desc = new MemoryStream();
        var dw   = new BinaryWriter(desc);
        dw.Write((uint)(dataRva + intOff));   // OriginalFirstThunk (INT)
        dw.Write(0u); dw.Write(0u);           // TimeDateStamp, ForwarderChain
        dw.Write((uint)(dataRva + dllNameOff));
        dw.Write((uint)(dataRva + iatOff));   // FirstThunk (IAT)
        dw.Write(new byte[20]);               // null descriptor terminator

        // the IAT and INT are separate copies; both live in .data
        var ints = new MemoryStream();
        var iw = new BinaryWriter(ints);
        foreach (int e in entries) iw.Write((ulong)e);
        iw.Write(0UL);
        var intBytes = ints.ToArray();

        // The appends below must match the offsets computed above: descriptor at idataOff, INT at
        // intOff, IAT at iatOff, then hints and the DLL name.
        data.AddRange(desc.ToArray());
        // The INT and the IAT start as identical byte copies; the loader overwrites only the IAT
        // with the resolved addresses.
        data.AddRange(intBytes);
        data.AddRange(intBytes);
        data.AddRange(hints);
        data.AddRange(dllName);

        // --- layout on disk ---
        const int fileAlign = 0x200;
        int textOff = 0x200;                                    // right after the headers
        int textRaw = Util.Align(a.Code.Count, fileAlign);
        int dataOff = textOff + textRaw;
        int dataRaw = Util.Align(data.Count, fileAlign);
        // The 32 MB stack goes in VirtualSize only, so the PE on disk stays tiny.
        int dataVirt = dataRva + Util.Align(dataEnd + 0x2000000, 0x1000);

        long imageBase = 0x140000000L;
        var m = new MemoryStream();
        var exe = new BinaryWriter(m);

        // DOS header
        exe.Write((ushort)0x5A4D);                 // 'MZ'
        Util.PadTo(exe, 0x3C);
        // The PE signature sits at 0x40, directly after the 64-byte DOS header, with no DOS stub.
        exe.Write(0x40u);                          // e_lfanew -> right after DOS header
        Util.PadTo(exe, 0x40);

        // PE signature
        exe.Write(0x00004550u);

        // COFF header
        exe.Write((ushort)0x8664);                 // AMD64
        exe.Write((ushort)2);                      // two sections
        exe.Write(0u);                             // timestamp
        exe.Write(0u); exe.Write(0u);              // symbol table (unused)
        // 0xF0 = 240 is the PE32+ optional header with its 16 data directories.
        exe.Write((ushort)0xF0);                   // optional header size
        exe.Write((ushort)0x0022);                 // EXEC, LARGE_ADDRESS_AWARE

        // Optional header (PE32+)
        exe.Write((ushort)0x20B);
        exe.Write((byte)1);                        // linker version
        exe.Write((byte)0);
        exe.Write((uint)textRaw);                  // SizeOfCode
        exe.Write((uint)dataRaw);                  // SizeOfInitializedData
        exe.Write(0x2000000u);                     // SizeOfUninitializedData: 32 MB stack
        exe.Write((uint)(textRva + entry));        // entry point despite not at text[0] :)
        exe.Write((uint)textRva);
        exe.Write(imageBase);
        exe.Write(0x1000u);                        // section align
        exe.Write(0x200u);                         // file align
        exe.Write((ushort)6); exe.Write((ushort)0);// OS version
        exe.Write((ushort)0); exe.Write((ushort)0);// image version
        exe.Write((ushort)6); exe.Write((ushort)0);// subsystem version
        exe.Write(0u);
        exe.Write((uint)dataVirt);                 // image size
        // The headers fit in 0x200 bytes, which is also where .text begins on disk.
        exe.Write(0x200u);                         // headers size
        exe.Write(0u);                             // checksum
        exe.Write((ushort)3);                      // subsystem = console
        exe.Write((ushort)(0x0100 | 0x8000));      // NX compatible, terminal server aware
        exe.Write(0x100000UL);                     // stack reserve: 1 MB
        exe.Write(0x1000UL);                       // stack commit
        exe.Write(0x100000UL); exe.Write(0x1000UL);// heap reserve/commit
        exe.Write(0u);                             // loader flags
        exe.Write(16u);                            // rva count

        // data directories
        for (int i = 0; i < 16; i++)
        {
            switch (i)
            {
                // Directory 1 is the import table, 40 bytes for the descriptor and its terminator.
                case 1:  exe.Write((uint)(dataRva + idataOff)); exe.Write((uint)40); break;
                // Directory 12 is the IAT.
                case 12: exe.Write((uint)(dataRva + iatOff)); exe.Write((uint)(8 * (Imports.Length + 1))); break;
                default: exe.Write(0u); exe.Write(0u); break;
            }
        }

        // section headers
        WriteSection(exe, ".text", a.Code.Count, textRva, textRaw, textOff,
                     0x60000020u);                 // code | exec | read
        // The virtual size exceeds the raw size, so the loader zero-fills the 32 MB tail.
        WriteSection(exe, ".data", dataEnd + 0x2000000, dataRva, dataRaw, dataOff,
                     0xC0000040u);                 // initialized | read | write

        Util.PadTo(exe, textOff);
        exe.Write(a.Code.ToArray());
        Util.PadTo(exe, dataOff);
        exe.Write(data.ToArray());
        // Pads the file so .data fills a whole multiple of the 0x200 file alignment.
        Util.PadTo(exe, dataOff + dataRaw);
        return m.ToArray();
    }

    private static void WriteSection(BinaryWriter w, string name, int virtSize, int rva,
                                     int rawSize, int rawOff, uint flags)
    {
        byte[] n = new byte[8];
        // Names longer than 8 bytes would throw here; shorter ones are zero-padded.
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(n, 0);
        w.Write(n);
        w.Write((uint)virtSize);
        w.Write((uint)rva);
        w.Write((uint)rawSize);
        w.Write((uint)rawOff);
        w.Write(0u); w.Write(0u);                  // relocs/linenum offsets (unused)
        w.Write((ushort)0); w.Write((ushort)0);    // counts (unused)
        w.Write(flags);
    }
}

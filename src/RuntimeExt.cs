namespace Lorlevio;
using System;
using static Lorlevio.Runtime;


/// Further built-in runtime routines: numbers, random, lists, strings and
/// dictionaries. Inputs in rax (and rcx / rdx where documented), results in
/// rax; Out-of-Paper and other halts go through the shared runtime labels.
public static class RuntimeExt
{
    /// <summary>
    /// Packs a double into its eight IEEE bytes so it can be placed in the data section and read
    /// back with the SSE loads below.
    /// </summary>
    private static byte[] D(double v) => BitConverter.GetBytes(v);

    /// <summary>
    /// Emits every routine in one pass. Each routine is bound to its label in L, so the order of
    /// emission only matters for the small local helpers, which inline their code wherever they are
    /// called.
    /// </summary>
    public static void Emit(Asm a, RuntimeLabels L)
    {
        // Helpers shared by several routines below.

        // Print one string (a length-prefixed data-section pointer) to stderr.
        void WriteErrPtr()
        {
            // The caller passes a pointer to a length-prefixed string in rax. The first word is
            // the byte count handed to the write call.
            a.Load(Reg.RDX, Reg.RAX, 0); // length
            a.LeaMem(Reg.RSI, Reg.RAX, 8); // chars start after the 8-byte prefix
            a.MovImm(Reg.RDI, 2); // stderr
            a.Call(L.OsWrite);
        }

        // Print a literal from the data section by (strOff) to stderr.
        void WriteErr(int strOff)
        {
            // Takes the address of a length-prefixed literal, so the literal itself is never
            // copied.
            a.LeaData(Reg.RAX, strOff);
            WriteErrPtr();
        }

        // Exit with failure, pausing first when keepOpen is set.
        void Die()
        {
            // The pause comes before the exit so a console window stays readable when keepOpen is
            // set.
            if (keepOpen)
                a.Call(L.Pause);
            a.MovImm(Reg.RDI, 1);
            a.Call(L.OsExit);
        }

        // Allocate a length-prefixed string holding the bytes at (RSI, RDX),
        // result in RAX, and return.
        void FmtToWords()
        {
            // The bytes to copy are expected to stay in rsi and rdx across AllocStr. rdi is then
            // pointed past the new string's 8-byte length word.
            a.Call(L.AllocStr);
            a.LeaMem(Reg.RDI, Reg.RAX, 8);
            a.Mov(Reg.RCX, Reg.RDX);
            // Copies the rdx bytes produced by fmt_dec out of the shared 64-byte buffer. The next
            // formatting call overwrites that buffer, so the text has to be copied before it is
            // kept.
            a.Raw(new byte[] { 0xF3, 0xA4 }); // rep movsb
            a.Ret();
        }

        // An index that's out of range (index in rcx, size in rdx): report it
        // on stderr, then `Die`.
        void EmitOob(Label entry, int m1, int m2, int m3)
        {
            // Entered by a jump from the bounds checks, not a call. The frame is only there to
            // hold the index and size across the IntToStr and write calls, which overwrite rcx and
            // rdx.
            a.Bind(entry);
            a.Push(Reg.RBP);
            a.Mov(Reg.RBP, Reg.RSP);
            // 32 bytes keep the two saved words below rbp and leave the stack 16-byte aligned for
            // the calls that follow.
            a.SubImm(Reg.RSP, 32);
            a.StoreRbp(-8, Reg.RCX);
            a.StoreRbp(-16, Reg.RDX);
            WriteErr(m1);
            // Prints the message in the form "no item <index>. That list only holds <size> in
            // total."
            a.LoadRbp(Reg.RAX, -8);
            a.Call(L.IntToStr);
            WriteErrPtr();
            WriteErr(m2);
            a.LoadRbp(Reg.RAX, -16);
            a.Call(L.IntToStr);
            WriteErrPtr();
            WriteErr(m3);
            Die();
        }

        // A dictionary's keys/values come from its parallel arrays (`+16` /
        // `+24`), copied into a fresh List.
        void EmitDictToList(Label entry, int arrayOffset)
        {
            // Copies either the keys array (+16) or the vals array (+24) into a new List, one item
            // at a time, in insertion order. An empty dictionary gives an empty List.
            Label loop = new(), nxt = new();
            a.Bind(entry);
            a.Push(Reg.RBP);
            a.Mov(Reg.RBP, Reg.RSP);
            a.SubImm(Reg.RSP, 32);
            a.StoreRbp(-8, Reg.RAX);
            a.Call(L.ListNew);
            a.StoreRbp(-16, Reg.RAX);
            a.Xor(Reg.RAX, Reg.RAX);
            a.StoreRbp(-24, Reg.RAX); // index

            a.Bind(loop);
            a.LoadRbp(Reg.RAX, -8);
            // The count is reloaded on each pass because ListAdd overwrites the registers.
            a.Load(Reg.RDX, Reg.RAX, 0); // used
            a.LoadRbp(Reg.RCX, -24);
            a.Cmp(Reg.RCX, Reg.RDX);
            a.Jcc(Cc.AE, nxt);
            // The array pointer is also re-read each pass, for the same reason.
            a.Load(Reg.RAX, Reg.RAX, arrayOffset);
            a.LoadIdx(Reg.RCX, Reg.RAX, Reg.RCX);
            a.LoadRbp(Reg.RAX, -16);
            a.Call(L.ListAdd);
            a.LoadRbp(Reg.RAX, -24);
            a.Inc(Reg.RAX);
            a.StoreRbp(-24, Reg.RAX);
            a.Jmp(loop);

            a.Bind(nxt);
            a.LoadRbp(Reg.RAX, -16);
            a.Leave();
            a.Ret();
        }

        // 0.5 is added before truncating, so that truncation rounds to the nearest value.
        int half = a.DataBytes(D(0.5));
        int cDec = a.DataBytes(D(10.0));
        int one = a.DataBytes(D(1.0));
        // Values at or above 9e18 after scaling are not converted. 9e18 is below 2^63, so anything
        // under it fits the signed 64-bit cvttsd2si result.
        int maxBeforeBig = a.DataBytes(D(9e18));
        // This is 2^-53. Multiplying a 53-bit integer by it maps the integer into [0, 1).
        int randomDenom = a.DataBytes(D(1.1102230246251565E-16));
        // A single shared scratch buffer for fmt_dec. Digits are written backwards from its end,
        // so every result must be copied out before the next call.
        int bufOff = a.DataBytes(new byte[64]);
        // A zero state means the generator has not been seeded yet.
        int rand64State = a.DataBytes(new byte[8]);
        int bigConst = a.Str("(too big)");
        int newline = a.DataBytes(new byte[] { (byte)'\n' });
        int emptyStr = a.Str("");
        int errHarder = a.Str("Velberex: That's not a number. Try again.");
        int birdEscapedMsg = a.Str("Velberex: Nobody is answering. I'm leaving.\n");
        int rootLhsNeg = a.Str("Velberex: You can't take the square root of a negative number.\n");
        int powRhsNeg = a.Str("Velberex: Power needs a whole number that isn't negative.\n");
        int listEmpty = a.Str("Velberex: That list is empty, so there's nothing to pick from.\n");
        int listPopEmpty = a.Str("Velberex: You can't Pop from an empty list.\n");
        int oobM1 = a.Str("Velberex: There's no item ");
        int oobM2 = a.Str(". That list only holds ");
        int oobM3 = a.Str(" in total.\n");
        int noKeyM1 = a.Str("Velberex: There's no entry called \"");
        int noKeyM2 = a.Str("\" in that dictionary.\n");
        int formEmptyMsg = a.Str("Velberex: That Form hasn't been filled in. It's Nobody, so it has no fields.\n");
        int strOobM1 = a.Str("Velberex: There's no letter ");
        int strOobM2 = a.Str(". Those words only hold ");
        int strOobM3 = a.Str(" in total.\n");

        /// fmt_dec formats a Decimal to text with a fixed number of places, with:
        /// - rax = the Decimal (its double bits)
        /// - rcx = places
        /// - rdx = 1 to trim trailing zeros of the fraction, 0 to keep them
        /// Returns the text in (rsi, rdx).
        a.Bind(L.FmtDec);
        // fmt_dec works on the magnitude and adds the sign at the end. The 64-byte frame holds
        // places, trim, sign, scaled value, whole part and end pointer.
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 64);
        a.StoreRbp(-8, Reg.RCX);
        a.StoreRbp(-16, Reg.RDX);
        a.Mov(Reg.RDX, Reg.RAX);
        // Bit 63 is the IEEE sign, so shifting it down gives 1 for a negative value (including
        // -0.0) and 0 otherwise.
        a.Shr(Reg.RDX, 63);
        a.StoreRbp(-24, Reg.RDX); // negative?
        // Clearing the sign bit gives the absolute value, without any floating-point operation.
        a.Btr(Reg.RAX, 63);
        // rbx becomes 10^places. For example, places = 6 gives 1000000. With 0 places it stays 1
        // and the fraction loop is skipped.
        a.MovImm(Reg.RBX, 1);
        a.LoadRbp(Reg.RCX, -8);
        a.Test(Reg.RCX, Reg.RCX);
        Label pow10 = new(), pow10done = new();
        a.Jcc(Cc.E, pow10done);
        a.Bind(pow10);
        // With places capped at 9 by fixed_dec (and 6 for print), 10^9 easily fits in 64 bits.
        a.Raw(new byte[] { 0x48, 0x6B, 0xDB, 0x0A }); // imul rbx, rbx, 10
        a.Dec(Reg.RCX);
        a.Jcc(Cc.NE, pow10);
        a.Bind(pow10done);

        Label tooBig = new();
        a.MovqToXmm(0, Reg.RAX);
        a.Cvtsi2sd(1, Reg.RBX);
        // Scales the value and rounds half up. For example, 2.5 with 6 places gives 2500000.5,
        // which is later truncated to 2500000.
        a.Sd(0x59, 0, 1); // mulsd
        a.SdData(0x58, 0, half); // addsd
        a.UcomisdData(0, maxBeforeBig);
        // Too-big values return the fixed "(too big)" text instead of digits.
        a.Jcc(Cc.AE, tooBig);

        a.Cvttsd2si(Reg.RAX, 0);
        a.StoreRbp(-32, Reg.RAX); // scaled value

        // rdx is zeroed before the unsigned divide. For example, 2500000 / 1000000 gives whole = 2
        // and remainder (frac) = 500000.
        a.Xor(Reg.RDX, Reg.RDX);
        a.Div(Reg.RBX);
        a.StoreRbp(-40, Reg.RAX); // whole

        a.Mov(Reg.RAX, Reg.RDX); // frac
        // Writing starts just past the end of the buffer and moves downward.
        a.LeaData(Reg.RDI, bufOff + 64);
        a.StoreRbp(-48, Reg.RDI); // end of the string so far
        a.LoadRbp(Reg.RCX, -8); // places
        a.Test(Reg.RCX, Reg.RCX);
        Label fracDone = new();
        a.Jcc(Cc.E, fracDone);

        Label fracLoop = new();
        a.Bind(fracLoop);
        // Each pass emits the lowest digit of frac, exactly `places` times. This keeps leading
        // zeros, so frac 5 with 3 places gives "005".
        a.Xor(Reg.RDX, Reg.RDX);
        a.MovImm(Reg.RBX, 10);
        a.Div(Reg.RBX);
        a.Raw(new byte[] { 0x80, 0xC2, 0x30 }); // add dl, '0'
        a.Dec(Reg.RDI);
        a.Raw(new byte[] { 0x88, 0x17 }); // mov [rdi], dl
        a.Dec(Reg.RCX);
        a.Jcc(Cc.NE, fracLoop);

        a.LoadRbp(Reg.RAX, -16);
        a.Test(Reg.RAX, Reg.RAX);
        Label rhsDone = new();
        a.Jcc(Cc.E, rhsDone);
        // rsi starts at the end of the text, and trailing '0' characters are dropped from it.
        a.LoadRbp(Reg.RSI, -48);
        Label trimLoop = new(), trimOut = new();
        a.Bind(trimLoop);
        a.LeaMem(Reg.RAX, Reg.RDI, 1);
        // The loop stops when rsi reaches rdi + 1, so one fraction digit always remains. A whole
        // number prints as "3.0", not "3.".
        a.Cmp(Reg.RSI, Reg.RAX);
        a.Jcc(Cc.BE, trimOut);
        a.Raw(new byte[] { 0x80, 0x7E, 0xFF, 0x30 }); // cmp byte ptr [rsi-1], '0'
        a.Jcc(Cc.NE, trimOut);
        a.Dec(Reg.RSI);
        a.Jmp(trimLoop);
        a.Bind(trimOut);
        // The trimmed end is saved, so the final length excludes the dropped zeros. For example,
        // "500000" becomes "5".
        a.StoreRbp(-48, Reg.RSI);

        a.Bind(rhsDone);
        // The point goes before the first fraction digit. It is skipped entirely only when places
        // is 0.
        a.Dec(Reg.RDI);
        a.Raw(new byte[] { 0xC6, 0x07, 0x2E }); // mov byte [rdi], '.'
        a.Bind(fracDone);

        Label wholeLoop = new();
        a.LoadRbp(Reg.RAX, -40);
        a.MovImm(Reg.RBX, 10);
        // This loop runs at least once, so a whole part of 0 still prints "0".
        a.Bind(wholeLoop);
        a.Xor(Reg.RDX, Reg.RDX);
        a.Div(Reg.RBX);
        a.Raw(new byte[] { 0x80, 0xC2, 0x30 });
        a.Dec(Reg.RDI);
        a.Raw(new byte[] { 0x88, 0x17 });
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NE, wholeLoop);

        a.LoadRbp(Reg.RAX, -24); // negative?
        a.Test(Reg.RAX, Reg.RAX);
        Label prefixDone = new();
        a.Jcc(Cc.E, prefixDone);
        // A negative value that rounds to a scaled 0 gets no '-' sign, so -0.0000001 with 6 places
        // prints "0.0" and not "-0.0".
        a.LoadRbp(Reg.RAX, -32); // scaled value
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.E, prefixDone);
        a.Dec(Reg.RDI);
        // Writes '-' in front of the digits.
        a.Raw(new byte[] { 0xC6, 0x07, 0x2D });
        a.Bind(prefixDone);

        // The result is returned as (rsi = start, rdx = end - start). It points into the shared
        // buffer.
        a.Mov(Reg.RSI, Reg.RDI);
        a.LoadRbp(Reg.RDX, -48);
        a.Sub(Reg.RDX, Reg.RDI);
        a.Leave();
        a.Ret();

        a.Bind(tooBig);
        // The literal is returned in the same (rsi, rdx) shape, with the 8-byte length prefix
        // skipped.
        a.LeaData(Reg.RAX, bigConst);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LeaMem(Reg.RSI, Reg.RAX, 8);
        a.Leave();
        a.Ret();

        /// print_dec prints a Decimal (6 places, trailing zeros trimmed) and a
        /// newline to stdout.
        /// - rax = the Decimal
        a.Bind(L.PrintDec);
        // 6 places with trimming, so 2.5 prints as "2.5" and 1/3 prints as "0.333333".
        a.MovImm(Reg.RCX, 6); // places
        a.MovImm(Reg.RDX, 1); // trim
        a.Call(L.FmtDec);
        a.MovImm(Reg.RDI, 1);
        a.Call(L.OsWrite);
        a.LeaData(Reg.RSI, newline);
        a.MovImm(Reg.RDX, 1);
        a.MovImm(Reg.RDI, 1);
        a.Call(L.OsWrite);
        a.Ret();

        /// say_dec is print_dec without the newline.
        a.Bind(L.SayDec);
        a.MovImm(Reg.RCX, 6); // places
        a.MovImm(Reg.RDX, 1); // trim
        a.Call(L.FmtDec);
        a.MovImm(Reg.RDI, 1);
        // A tail jump, so OsWrite returns straight to say_dec's caller.
        a.Jmp(L.OsWrite);

        /// dec_to_str converts a stored Decimal to its decimal string form: the
        /// same digits print_dec would show, as a string instead: used by `str(x)`.
        /// `rax` = the stored Decimal; result in `rax`.
        a.Bind(L.DecToStr);
        // Same settings as print_dec, so str(x) matches what printing x shows.
        a.MovImm(Reg.RCX, 6);
        a.MovImm(Reg.RDX, 1);
        a.Call(L.FmtDec);
        FmtToWords();

        /// fixed_dec formats a stored decimal to a chosen number of decimal
        /// places (rounded, zeros kept): used by `format X to N places`.
        /// - `rax` = the Decimal value
        /// - `rcx` = how many places (clamped to 0..9)
        /// Sign shown only if negative.
        /// Result returned in rax.
        Label afterMin = new(), afterMax = new();
        a.Bind(L.FixedDec);
        // min 0 places
        a.Test(Reg.RCX, Reg.RCX);
        // A signed test, so any negative place count becomes 0.
        a.Jcc(Cc.NS, afterMin);
        a.Xor(Reg.RCX, Reg.RCX);
        a.Bind(afterMin);
        // max 9 places
        a.CmpImm8(Reg.RCX, 9);
        // Place counts above 9 are set to 9. This keeps 10^places and the scaled value well inside
        // the range fmt_dec handles.
        a.Jcc(Cc.LE, afterMax);
        a.MovImm(Reg.RCX, 9);
        a.Bind(afterMax);
        // Trailing zeros are kept, so formatting 2.5 to 3 places gives "2.500".
        a.Xor(Reg.RDX, Reg.RDX); // keep trailing zeros
        a.Call(L.FmtDec);
        FmtToWords();

        /// parse_dec parses a clean decimal like "42.50" or "-3.7" to a
        /// Decimal (double bits), with:
        /// - rax = a string in normal text convention
        ///
        /// returns the value in rax with rdx = 1, or rdx = 0 when the input
        /// has no digits at all, too many digits to fit, a second decimal
        /// point or any other character.
        Label pdbyte = new();
        Label pddigit = new();
        Label pdnext = new();
        Label pdfail = new();
        Label pdsign = new();
        Label pddone = new();
        a.Bind(L.ParseDec);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 48);
        // rsi walks the characters and rcx counts the ones left. An empty string fails
        // immediately.
        a.Mov(Reg.RSI, Reg.RAX);
        a.Load(Reg.RCX, Reg.RSI, 0);
        a.AddImm(Reg.RSI, 8);
        a.Xor(Reg.RAX, Reg.RAX);
        a.Xor(Reg.RDX, Reg.RDX);
        a.StoreRbp(-8, Reg.RDX); // negative
        a.StoreRbp(-16, Reg.RDX); // dot_seen
        // dec_digits counts the digits after the point. total_digits caps the size of the integer
        // being built.
        a.StoreRbp(-24, Reg.RDX); // dec_digits
        a.StoreRbp(-32, Reg.RDX); // total_digits

        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.E, pdfail);
        a.Raw(new byte[] { 0x48, 0x0F, 0xB6, 0x1E }); // movzx rbx, byte ptr [rsi]
        a.Raw(new byte[] { 0x80, 0xFB, 0x2D }); // cmp bl, '-'
        a.Jcc(Cc.NE, pdbyte);
        a.MovImm(Reg.RDX, 1);
        a.StoreRbp(-8, Reg.RDX); // negative = true
        a.Inc(Reg.RSI);
        a.Dec(Reg.RCX);
        // A lone "-" has nothing after it and fails.
        a.Jcc(Cc.E, pdfail);
        a.Bind(pdbyte);
        a.Raw(new byte[] { 0x48, 0x0F, 0xB6, 0x1E }); // movzx rbx, byte ptr [rsi]
        a.Raw(new byte[] { 0x80, 0xFB, 0x2E }); // cmp bl, '.'
        // Only one '.' is accepted. A second '.' fails. A leading or trailing point is fine as
        // long as there is at least one digit somewhere.
        a.Jcc(Cc.NE, pddigit);
        a.LoadRbp(Reg.RDX, -16); // dot_seen
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.NE, pdfail);
        a.MovImm(Reg.RDX, 1);
        a.StoreRbp(-16, Reg.RDX); // dot_seen = true
        a.Jmp(pdnext);
        a.Bind(pddigit);
        // After subtracting '0', the unsigned "above 9" check rejects every non-digit, including
        // bytes below '0', which wrap around to large values.
        a.Raw(new byte[] { 0x48, 0x83, 0xEB, 0x30 }); // sub rbx, '0'
        a.CmpImm8(Reg.RBX, 9);
        a.Jcc(Cc.A, pdfail);
        a.LoadRbp(Reg.RDX, -32); // total_digits
        a.CmpImm8(Reg.RDX, 18);
        // At most 18 digits are accepted, so the integer stays below 10^18 and the multiply by 10
        // cannot overflow 64 bits.
        a.Jcc(Cc.AE, pdfail);
        a.Inc(Reg.RDX);
        a.StoreRbp(-32, Reg.RDX); // total_digits++
        a.Raw(new byte[] { 0x48, 0x6B, 0xC0, 0x0A }); // imul rax, rax, 10
        a.Add(Reg.RAX, Reg.RBX); // result = result * 10 + rbx
        a.LoadRbp(Reg.RDX, -16); // dot_seen
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.E, pdnext);
        a.LoadRbp(Reg.RDX, -24); // dec_digits
        a.Inc(Reg.RDX);
        a.StoreRbp(-24, Reg.RDX); // dec_digits++
        a.Bind(pdnext);
        a.Inc(Reg.RSI);
        a.Dec(Reg.RCX);
        a.Jcc(Cc.NE, pdbyte);
        a.LoadRbp(Reg.RDX, -32); // total_digits
        a.Test(Reg.RDX, Reg.RDX);
        // Input with only a point, such as "." or "-.", has no digits and fails.
        a.Jcc(Cc.E, pdfail);
        a.Cvtsi2sd(0, Reg.RAX);
        a.LoadRbp(Reg.RCX, -24); // dec_digits
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.E, pdsign);
        // Builds 10^dec_digits in xmm1 by repeated multiplication. For example, "42.50" is read as
        // 4250, and 4250 / 100 = 42.5.
        a.LoadSdData(1, one); // xmm1 = 1.0
        Label pdpow10 = new();
        a.Bind(pdpow10);
        a.SdData(0x59, 1, cDec); // mulsd
        a.Dec(Reg.RCX);
        a.Jcc(Cc.NE, pdpow10);
        a.Sd(0x5E, 0, 1); // result = result / (10.0 ^ dec_digits)
        a.Bind(pdsign);
        a.MovqFromXmm(Reg.RAX, 0);
        a.LoadRbp(Reg.RDX, -8); // negative
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.E, pddone);
        // The sign is applied at the end by flipping bit 63, so "-0" parses to -0.0.
        a.Btc(Reg.RAX, 63); // bit 63 of the raw bits is the IEEE sign
        a.Bind(pddone);
        a.MovImm(Reg.RDX, 1);
        a.Leave();
        a.Ret();
        a.Bind(pdfail);
        // On failure rax is also zeroed, so callers see a defined value next to rdx = 0.
        a.Xor(Reg.RAX, Reg.RAX);
        a.Xor(Reg.RDX, Reg.RDX);
        a.Leave();
        a.Ret();

        /// listen_decimal reads lines until one holds a valid decimal, saying
        /// so and asking again after each bad one; quits when input runs out.
        ///
        /// Returns the parsed Decimal (bits) in rax.
        Label ldbyte = new();
        Label ldfail = new();
        a.Bind(L.ListenDecimal);
        a.Bind(ldbyte);
        a.Call(L.ReadLine);
        // rdx is nonzero from ReadLine when no more input is available. That case ends the program
        // with a message instead of asking again.
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.NE, ldfail);
        a.Call(L.ParseDec);
        a.Test(Reg.RDX, Reg.RDX);
        Label ldok = new();
        a.Jcc(Cc.NE, ldok);
        // Tells the user the line was not a number, then loops back to read another line.
        a.LeaData(Reg.RAX, errHarder);
        a.Call(L.PrintStr);
        a.Jmp(ldbyte);

        a.Bind(ldok);
        a.Ret();

        a.Bind(ldfail);
        Runtime.Fatal(a, L, birdEscapedMsg);

        /// root_dec computes the square root of a Decimal value (negatives
        /// quit).
        /// - rax = the Decimal
        /// Returns the result in rax.
        Label rdok = new();
        Label rdfail = new();
        a.Bind(L.Root);
        // Doubling the bits drops the sign bit. A zero result means the value is +0.0 or -0.0, and
        // it is returned unchanged, so -0.0 does not count as negative.
        a.Mov(Reg.RDX, Reg.RAX);
        a.Add(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.E, rdok);
        a.Test(Reg.RAX, Reg.RAX);
        // Any other value with the sign bit set quits with the negative-root message.
        a.Jcc(Cc.S, rdfail);
        a.MovqToXmm(0, Reg.RAX);
        a.Sd(0x51, 0, 0); // sqrtsd
        a.MovqFromXmm(Reg.RAX, 0);

        a.Bind(rdok);
        a.Ret();

        a.Bind(rdfail);
        Runtime.Fatal(a, L, rootLhsNeg);

        /// floor_dec computes the floor of a Decimal value.
        /// - rax = the Decimal value
        /// Returns the result in rax.
        a.Bind(L.FloorDec);
        a.MovqToXmm(0, Reg.RAX);
        // Rounding mode 0b1001 rounds toward negative infinity and suppresses the precision
        // exception. The result is returned as a whole number, not as double bits.
        a.Roundsd(0, 0, 0b1001);
        a.Cvttsd2si(Reg.RAX, 0);
        a.Ret();

        /// ceil_dec computes the ceiling of a Decimal value.
        /// - rax = the Decimal value
        /// Returns the result in rax.
        a.Bind(L.CeilDec);
        a.MovqToXmm(0, Reg.RAX);
        // Rounding mode 0b1010 rounds toward positive infinity. The result is a whole number in
        // rax.
        a.Roundsd(0, 0, 0b1010);
        a.Cvttsd2si(Reg.RAX, 0);
        a.Ret();

        /// round_dec computes the rounding of a Decimal value.
        /// - rax = the Decimal value
        /// Returns the result in rax.
        Label roundDecNeg = new();
        a.Bind(L.RoundDec);
        // Rounds the magnitude half up and then restores the sign. Halves therefore go away from
        // zero: 2.5 gives 3 and -2.5 gives -3.
        a.Mov(Reg.RDX, Reg.RAX);
        a.Shr(Reg.RDX, 63);
        a.Btr(Reg.RAX, 63);
        a.MovqToXmm(0, Reg.RAX);
        a.SdData(0x58, 0, half); // addsd
        a.Roundsd(0, 0, 0b1001);
        a.Cvttsd2si(Reg.RAX, 0);
        a.Test(Reg.RDX, Reg.RDX);
        // Despite its name, the label is reached when the input was not negative, which skips the
        // negation.
        a.Jcc(Cc.E, roundDecNeg);
        a.Neg(Reg.RAX);
        a.Bind(roundDecNeg);
        a.Ret();

        /// pow_int raises lhs to the power of rhs for the Integer arm
        /// - rax = lhs
        /// - rcx = rhs
        /// Returns lhs to the power of rhs in rax.
        Label powintnegero = new();
        Label powintsquaremany = new();
        Label powintdone = new();
        a.Bind(L.PowInt);
        // A negative exponent quits. An exponent of 0 returns 1 for any base, including 0.
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.S, powintnegero);
        a.Mov(Reg.RDX, Reg.RAX); // base
        a.MovImm(Reg.RAX, 1); // result = 1 (RAX)
        a.Bind(powintsquaremany);
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.E, powintdone);
        // The loop multiplies rcx times (for example 3^4 = 81 after four passes). Overflow wraps
        // silently.
        a.Imul(Reg.RAX, Reg.RDX);
        a.Dec(Reg.RCX);
        a.Jmp(powintsquaremany);
        a.Bind(powintdone);

        a.Ret();
        a.Bind(powintnegero);
        Runtime.Fatal(a, L, powRhsNeg);

        /// pow_dec is the Decimal arm for `**`.
        /// - rax = lhs
        /// - rcx = rhs
        /// Returns lhs to the power of rhs in rax.
        Label powdecnegero = new();
        Label powdecloop = new();
        Label powdecdone = new();
        a.Bind(L.PowDec);
        // The exponent in rcx is a whole number even though the base is a Decimal. A negative
        // exponent quits, as in pow_int.
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.S, powdecnegero);
        a.MovqToXmm(1, Reg.RAX);
        // xmm0 is the running product, starting at 1.0. xmm1 holds the base.
        a.LoadSdData(0, one);

        a.Bind(powdecloop);
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.E, powdecdone);
        a.Sd(0x59, 0, 1); // mulsd
        a.Dec(Reg.RCX);
        a.Jmp(powdecloop);

        a.Bind(powdecdone);
        a.MovqFromXmm(Reg.RAX, 0);
        a.Ret();

        a.Bind(powdecnegero);
        Runtime.Fatal(a, L, powRhsNeg);

        /// rand_64 is a xorshift64 PRNG: seeds itself lazily on first call
        /// from rdtsc (forced odd, so never 0), returns the new state in rax.
        Label r2Seeded = new();
        a.Bind(L.Rand64);
        a.LoadData(Reg.RAX, rand64State);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NE, r2Seeded);
        // rdtsc puts the counter in edx:eax. The two halves are combined into one 64-bit value.
        a.Raw(new byte[] { 0x0F, 0x31 }); // rdtsc
        a.Shl(Reg.RDX, 32);
        a.Or(Reg.RAX, Reg.RDX);
        // Forcing the low bit on makes the seed nonzero. Xorshift never leaves the zero state once
        // it is in it, and never reaches zero from a nonzero state.
        a.OrImm8(Reg.RAX, 1);

        a.Bind(r2Seeded);
        a.Mov(Reg.RDX, Reg.RAX);
        // The shifts 13, 7, 17 are the xorshift64 triple. The new state is stored and also
        // returned. rdx is overwritten.
        a.Shl(Reg.RDX, 13);
        a.Xor(Reg.RAX, Reg.RDX);

        a.Mov(Reg.RDX, Reg.RAX);
        a.Shr(Reg.RDX, 7);
        a.Xor(Reg.RAX, Reg.RDX);

        a.Mov(Reg.RDX, Reg.RAX);
        a.Shl(Reg.RDX, 17);
        a.Xor(Reg.RAX, Reg.RDX);

        a.StoreData(rand64State, Reg.RAX);
        a.Ret();

        /// pick(lo, hi) returns a random whole number between rax and rcx
        /// (inclusive, either order).
        /// - rax = lo
        /// - rcx = hi
        Label pickswap = new();
        a.Bind(L.Pick);
        // rbx is saved because it holds lo across the call to Rand64.
        a.Push(Reg.RBX);
        a.Cmp(Reg.RAX, Reg.RCX);
        // If lo > hi the two are swapped, so the order of the arguments does not matter.
        a.Jcc(Cc.LE, pickswap);
        a.Mov(Reg.RDX, Reg.RAX);
        a.Mov(Reg.RAX, Reg.RCX);
        a.Mov(Reg.RCX, Reg.RDX);
        a.Bind(pickswap);
        a.Mov(Reg.RBX, Reg.RAX);
        a.Sub(Reg.RCX, Reg.RAX);
        // The count of possible values. For example, lo = 3 and hi = 7 give 5.
        a.AddImm(Reg.RCX, 1); // range
        a.Push(Reg.RCX);
        a.Call(L.Rand64);
        a.Pop(Reg.RCX);
        a.Xor(Reg.RDX, Reg.RDX);
        // An unsigned divide. The remainder (0..range-1) is added to lo, so lo = 3, hi = 7 gives 3
        // + (r mod 5).
        a.Div(Reg.RCX);
        a.Mov(Reg.RAX, Reg.RBX);
        a.Add(Reg.RAX, Reg.RDX);
        a.Pop(Reg.RBX);
        a.Ret();

        /// random_dec makes a random Decimal in [0, 1).
        a.Bind(L.RandomDec);
        a.Call(L.Rand64);
        // Keeps the top 53 bits, the most a double can hold exactly, so the conversion is exact
        // and the result stays below 1.0.
        a.Shr(Reg.RAX, 11);
        a.Cvtsi2sd(0, Reg.RAX);
        a.SdData(0x59, 0, randomDenom); // mulsd
        a.MovqFromXmm(Reg.RAX, 0);
        a.Ret();

        /// alloc_raw bump-allocates rdx bytes (rounded up to a multiple of 8)
        /// from the arena, setting the arena up on first use; jumps to
        /// Out-of-Paper when it's full.
        /// - rdx = bytes to allocate
        /// Returns address in rax.
        /// arena layout: [arena_ptr being the bump pointer][arena_end being how
        /// far it can go before running out].
        Label alocok = new();
        a.Bind(L.AllocRaw);
        // A zero bump pointer means the arena has not been used yet. The start of the arena is
        // then used and the end is set 32 MiB later.
        a.LoadData(Reg.RAX, Runtime.ArenaPtr);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NE, alocok);
        a.LeaArena(Reg.RAX, 0);
        a.LeaArena(Reg.RCX, 33554432); // 32 MiB
        a.StoreData(Runtime.ArenaPtr + 8, Reg.RCX);
        a.Bind(alocok);

        // Rounds the size up to a multiple of 8. For example, 13 bytes become 16, and 0 stays 0.
        a.LeaMem(Reg.RCX, Reg.RDX, 7);
        a.Raw(new byte[] { 0x48, 0x83, 0xE1, 0xF8 }); // and rcx, -8
        a.Add(Reg.RCX, Reg.RAX);
        // An unsigned compare against the arena end. Going past the end jumps to Out-of-Paper
        // instead of returning.
        a.CmpRegData(Reg.RCX, Runtime.ArenaPtr + 8);
        a.Jcc(Cc.A, L.OutOfPaper);

        // Only the new bump pointer is stored. rax still holds the old pointer, which is the
        // address returned. rcx is overwritten.
        a.StoreData(Runtime.ArenaPtr, Reg.RCX);
        a.Ret();

        a.Bind(L.ListNew);
        // A List is three words: count, capacity and data pointer. All three start at 0, so the
        // first ListAdd allocates storage.
        a.MovImm(Reg.RDX, 24);
        a.Call(L.AllocRaw);
        a.Xor(Reg.RCX, Reg.RCX);
        a.Store(Reg.RAX, 0, Reg.RCX);
        a.Store(Reg.RAX, 8, Reg.RCX);
        a.Store(Reg.RAX, 16, Reg.RCX);
        a.Ret();

        /// list_add adds rcx to the list in rax.
        Label gas = new();
        Label gadouble = new();
        a.Bind(L.ListAdd);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 48);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Load(Reg.RBX, Reg.RAX, 8);
        a.Cmp(Reg.RDX, Reg.RBX);
        // There is room while count < capacity. Otherwise the data array is grown.
        a.Jcc(Cc.B, gas);

        a.Mov(Reg.RDX, Reg.RBX);
        a.Add(Reg.RDX, Reg.RDX);
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.NE, gadouble);
        // A capacity of 0 grows to 4, and after that capacity doubles: 4, 8, 16 and so on.
        a.MovImm(Reg.RDX, 4);

        a.Bind(gadouble);
        a.StoreRbp(-24, Reg.RDX); // newcap
        a.Shl(Reg.RDX, 3);
        a.Call(L.AllocRaw);
        a.StoreRbp(-32, Reg.RAX); // newdata
        a.Mov(Reg.RDI, Reg.RAX);
        a.LoadRbp(Reg.RBX, -8);
        a.Load(Reg.RSI, Reg.RBX, 16);
        a.Load(Reg.RCX, Reg.RBX, 0);
        // Copies `count` old words into the new array. The old array remains in the arena and is
        // not reused.
        a.Raw(new byte[] { 0xF3, 0x48, 0xA5 }); // rep movsq
        a.LoadRbp(Reg.RAX, -32);
        a.Store(Reg.RBX, 16, Reg.RAX);
        a.LoadRbp(Reg.RAX, -24);
        a.Store(Reg.RBX, 8, Reg.RAX);

        a.Bind(gas);
        a.LoadRbp(Reg.RBX, -8);
        a.Load(Reg.RDX, Reg.RBX, 0);
        a.Load(Reg.RAX, Reg.RBX, 16);
        a.LoadRbp(Reg.RCX, -16);
        // The item is stored at index count, and then count is increased.
        a.StoreIdx(Reg.RAX, Reg.RDX, Reg.RCX);
        a.Inc(Reg.RDX);
        a.Store(Reg.RBX, 0, Reg.RDX);
        a.Leave();
        a.Ret();

        // The list and text bounds errors use the same code with different wording.
        EmitOob(L.ListOob, oobM1, oobM2, oobM3);
        EmitOob(L.StrOob, strOobM1, strOobM2, strOobM3);

        /// list_get returns the item at index rcx from the list in rax: quits
        /// if out of range.
        a.Bind(L.ListGet);
        a.Load(Reg.RDX, Reg.RAX, 0);
        // An unsigned compare, so a negative index also counts as out of range. The index is in
        // rcx and the size in rdx, as the error routine expects.
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, L.ListOob);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RCX);
        a.Ret();

        a.Bind(L.ListSet);
        // The value moves to rsi because rdx is needed for the size check and the error report.
        a.Mov(Reg.RSI, Reg.RDX);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, L.ListOob);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.StoreIdx(Reg.RAX, Reg.RCX, Reg.RSI);
        a.Ret();

        /// str_index returns the (1-char) string at index rcx in the string
        /// pointed to by rax.
        a.Bind(L.StrIndex);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, L.StrOob);
        // After the bounds check, a one-character part starting at the index is taken.
        a.MovImm(Reg.RDX, 1);
        a.Jmp(L.StrPart);

        a.Bind(L.ListRemoveAt);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, L.ListOob);
        a.Mov(Reg.RBX, Reg.RAX);
        a.Mov(Reg.RAX, Reg.RDX);
        // Moves the count - index - 1 words after the removed slot down by one. For example,
        // removing index 1 of 4 moves 2 words.
        a.Sub(Reg.RAX, Reg.RCX);
        a.SubImm(Reg.RAX, 1);
        a.Load(Reg.RSI, Reg.RBX, 16);
        a.Mov(Reg.RDI, Reg.RCX);
        a.Shl(Reg.RDI, 3);
        a.Add(Reg.RDI, Reg.RSI);
        a.LeaMem(Reg.RSI, Reg.RDI, 8);
        a.Mov(Reg.RCX, Reg.RAX);
        // rep movsq copies upward from low addresses, which is correct for an overlapping shift
        // toward the start.
        a.Raw(new byte[] { 0xF3, 0x48, 0xA5 }); // rep movsq
        a.Load(Reg.RAX, Reg.RBX, 0);
        a.SubImm(Reg.RAX, 1);
        a.Store(Reg.RBX, 0, Reg.RAX);
        a.Ret();

        /// list_pop pops the last item of the list in rax and returns it: quits if
        /// the list is empty.
        Label ldqit = new();
        a.Bind(L.ListPop);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.E, ldqit);
        // Lowers the count first, so the new count is the index of the last item.
        a.Dec(Reg.RDX);
        a.Store(Reg.RAX, 0, Reg.RDX);
        a.Load(Reg.RCX, Reg.RAX, 16);
        a.LoadIdx(Reg.RAX, Reg.RCX, Reg.RDX);
        a.Ret();

        a.Bind(ldqit);
        Runtime.Fatal(a, L, listPopEmpty);

        /// list_reverse reverses the list in rax in place.
        Label lrloop = new();
        Label lrdone = new();
        a.Bind(L.ListReverse);
        a.Load(Reg.RCX, Reg.RAX, 0);
        a.Test(Reg.RCX, Reg.RCX);
        // An empty list returns at once. Otherwise rdi starts on the last item.
        a.Jcc(Cc.E, lrdone);
        a.Load(Reg.RSI, Reg.RAX, 16);
        a.Mov(Reg.RDI, Reg.RCX);
        a.Shl(Reg.RDI, 3);
        a.Add(Reg.RDI, Reg.RSI);
        a.SubImm(Reg.RDI, 8);

        a.Bind(lrloop);
        // The two pointers meet in the middle. With an odd count, the middle item stays where it
        // is.
        a.Cmp(Reg.RSI, Reg.RDI);
        a.Jcc(Cc.AE, lrdone);
        a.Load(Reg.RAX, Reg.RSI, 0);
        a.Load(Reg.RDX, Reg.RDI, 0);
        a.Store(Reg.RSI, 0, Reg.RDX);
        a.Store(Reg.RDI, 0, Reg.RAX);
        a.AddImm(Reg.RSI, 8);
        a.SubImm(Reg.RDI, 8);
        a.Jmp(lrloop);

        a.Bind(lrdone);
        a.Ret();

        /// cmp_int compares two signed whole numbers: -1, 0 or 1 in rax.
        /// - rax = lhs
        /// - rcx = rhs
        a.Bind(L.CmpInt);
        a.Xor(Reg.RDX, Reg.RDX);
        a.Cmp(Reg.RAX, Reg.RCX);
        // Gives (lhs > rhs) - (lhs < rhs) from one signed compare: 1, 0 or -1.
        a.Raw(new byte[] { 0x0F, 0x9F, 0xC2 }); // setg dl
        a.Raw(new byte[] { 0x0F, 0x9C, 0xC0 }); // setl al
        a.Raw(new byte[] { 0x48, 0x0F, 0xB6, 0xC0 }); // movzx rax, al
        a.Sub(Reg.RDX, Reg.RAX);
        a.Mov(Reg.RAX, Reg.RDX);
        a.Ret();

        /// cmp_dec compares two Decimals: -1, 0 or 1 in rax.
        /// - rax = lhs
        /// - rcx = rhs
        a.Bind(L.CmpDec);
        a.MovqToXmm(0, Reg.RAX);
        a.MovqToXmm(1, Reg.RCX);
        a.Xor(Reg.RDX, Reg.RDX);
        a.Xor(Reg.RAX, Reg.RAX);
        // seta is taken from each ordering. If either side is NaN both tests fail, so the result
        // is 0. -0.0 and 0.0 compare equal.
        a.Ucomisd(0, 1);
        a.Raw(new byte[] { 0x0F, 0x97, 0xC2 }); // seta dl
        a.Ucomisd(1, 0);
        a.Raw(new byte[] { 0x0F, 0x97, 0xC0 }); // seta al
        a.Sub(Reg.RDX, Reg.RAX);
        a.Mov(Reg.RAX, Reg.RDX);
        a.Ret();

        /// cmp_str compares two strings.
        /// - rax = lhs string
        /// - rcx = rhs string
        Label csgreatr = new();
        Label csless = new();
        Label csminlen = new();
        Label csdone = new();
        a.Bind(L.CmpStr);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Load(Reg.RBX, Reg.RCX, 0);
        a.LeaMem(Reg.RSI, Reg.RAX, 8);
        a.LeaMem(Reg.RDI, Reg.RCX, 8);
        // rcx becomes the shorter of the two lengths. This many bytes are compared before the
        // lengths decide.
        a.Mov(Reg.RCX, Reg.RDX);
        a.Cmp(Reg.RDX, Reg.RBX);
        a.Jcc(Cc.BE, csminlen);
        a.Mov(Reg.RCX, Reg.RBX);
        a.Bind(csminlen);
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.E, csdone);
        // Compares bytes as unsigned values. On the first difference, the flags from that byte
        // give less or greater.
        a.Raw(new byte[] { 0xF3, 0xA6 }); // repe cmpsb
        a.Jcc(Cc.E, csdone);
        a.Jcc(Cc.A, csgreatr);
        a.Bind(csless);
        a.MovImm(Reg.RAX, -1);
        a.Ret();
        a.Bind(csgreatr);
        a.MovImm(Reg.RAX, 1);
        a.Ret();
        a.Bind(csdone);
        // If one string is a prefix of the other, the longer string is greater. "ab" < "abc", and
        // equal text with equal length gives 0.
        a.Cmp(Reg.RDX, Reg.RBX);
        a.Jcc(Cc.A, csgreatr);
        a.Jcc(Cc.B, csless);
        a.Xor(Reg.RAX, Reg.RAX);
        a.Ret();

        /// eq_raw compares raw values for list_find: one word each, no sign
        /// extending or anything.
        /// - rax = lhs
        /// - rcx = rhs
        /// Result in rax.
        a.Bind(L.EqRaw);
        a.Cmp(Reg.RAX, Reg.RCX);
        // Compares whole 64-bit words, so two strings match only when they are the same pointer,
        // not when they hold the same text.
        a.SetCc(Cc.E);
        a.Ret();

        /// list_find finds the first item of the list in rax for which the
        /// function in rdx, called with (item, rcx), returns true; returns its
        /// index in rax (-1 if not found).
        Label lfloop = new();
        Label lffound = new();
        Label lfnone = new();
        a.Bind(L.ListFind);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        // The list, key, callback and index are kept in the frame because the callback may
        // overwrite any scratch register.
        a.SubImm(Reg.RSP, 48);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        a.StoreRbp(-24, Reg.RDX);
        a.Xor(Reg.RAX, Reg.RAX);
        a.StoreRbp(-32, Reg.RAX);

        a.Bind(lfloop);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LoadRbp(Reg.RCX, -32);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, lfnone);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RCX);
        a.LoadRbp(Reg.RCX, -16);
        a.LoadRbp(Reg.RDX, -24);
        // The callback gets (item in rax, key in rcx), and any nonzero result counts as a match.
        a.CallReg(Reg.RDX);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NE, lffound);

        a.LoadRbp(Reg.RAX, -32);
        a.Inc(Reg.RAX);
        a.StoreRbp(-32, Reg.RAX);
        a.Jmp(lfloop);

        a.Bind(lffound);
        a.LoadRbp(Reg.RAX, -32);
        a.Leave();
        a.Ret();

        a.Bind(lfnone);
        a.MovImm(Reg.RAX, -1);
        a.Leave();
        a.Ret();

        /// list_sort sorts the list in rax in place (insertion sort), using the
        /// comparator in rcx, which returns > 0 when its first argument belongs
        /// after its second.
        Label lsouter = new();
        Label linner = new();
        Label lidone = new();
        Label lsdone = new();
        a.Bind(L.ListSort);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 64);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        a.Load(Reg.RDX, Reg.RAX, 0);
        // Lists with fewer than 2 items are already sorted.
        a.CmpImm8(Reg.RDX, 2);
        a.Jcc(Cc.B, lsdone);
        a.MovImm(Reg.RDX, 1);
        a.StoreRbp(-24, Reg.RDX); // i

        a.Bind(lsouter);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LoadRbp(Reg.RCX, -24);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, lsdone);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RDX, Reg.RAX, Reg.RCX);
        a.StoreRbp(-40, Reg.RDX); // cur
        a.Mov(Reg.RDX, Reg.RCX);
        a.SubImm(Reg.RDX, 1);
        a.StoreRbp(-32, Reg.RDX); // j

        a.Bind(linner);
        a.LoadRbp(Reg.RDX, -32);
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.S, lidone);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RDX);
        a.LoadRbp(Reg.RCX, -40);
        a.LoadRbp(Reg.RDX, -16);
        // Calls cmp(items[j], cur). Shifting stops as soon as the result is not positive, so equal
        // items keep their order and the sort is stable.
        a.CallReg(Reg.RDX);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.LE, lidone);

        a.LoadRbp(Reg.RDX, -32);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RCX, Reg.RAX, Reg.RDX);
        a.AddImm(Reg.RDX, 1);
        // Shifts items[j] up one slot to make room for cur.
        a.StoreIdx(Reg.RAX, Reg.RDX, Reg.RCX);
        a.LoadRbp(Reg.RDX, -32);
        a.SubImm(Reg.RDX, 1);
        a.StoreRbp(-32, Reg.RDX);
        a.Jmp(linner);

        a.Bind(lidone);
        a.LoadRbp(Reg.RDX, -32);
        a.AddImm(Reg.RDX, 1);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadRbp(Reg.RCX, -40);
        // cur goes into the gap at j + 1. If the inner loop stopped at once, that is its own slot.
        a.StoreIdx(Reg.RAX, Reg.RDX, Reg.RCX);
        a.LoadRbp(Reg.RAX, -24);
        a.Inc(Reg.RAX);
        a.StoreRbp(-24, Reg.RAX);
        a.Jmp(lsouter);

        a.Bind(lsdone);
        a.Leave();
        a.Ret();

        /// Min/Max: one routine; rcx = comparator, rdx = 0 for Min, nonzero
        /// for Max.
        Label lglocked = new();
        Label lgreturn = new();
        Label lgempty = new();
        a.Bind(L.ListMinMax);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 64);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        a.StoreRbp(-24, Reg.RDX);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Test(Reg.RDX, Reg.RDX);
        // An empty list quits instead of returning a value.
        a.Jcc(Cc.E, lgempty);
        a.Load(Reg.RCX, Reg.RAX, 16);
        a.Load(Reg.RAX, Reg.RCX, 0); // best = items[0]
        a.StoreRbp(-40, Reg.RAX);
        a.MovImm(Reg.RAX, 1);
        a.StoreRbp(-32, Reg.RAX); // i

        a.Bind(lglocked);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LoadRbp(Reg.RCX, -32);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, lgreturn);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RCX);
        a.StoreRbp(-48, Reg.RAX); // item
        a.LoadRbp(Reg.RCX, -40); // best
        a.LoadRbp(Reg.RDX, -16);
        // Calls cmp(item, best). The comparator sign convention is the same as list_sort's.
        a.CallReg(Reg.RDX); // cmp(item, best)

        a.LoadRbp(Reg.RDX, -24);
        a.Test(Reg.RDX, Reg.RDX);
        Label lgmin = new();
        Label lgcommit = new();
        Label lgnext = new();
        a.Jcc(Cc.E, lgmin);
        a.Test(Reg.RAX, Reg.RAX);
        // Max takes an item only when it is strictly greater. Min takes one only when it is
        // strictly less. Ties keep the earlier item.
        a.Jcc(Cc.LE, lgnext);
        a.Jmp(lgcommit);

        a.Bind(lgmin);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NS, lgnext);

        a.Bind(lgcommit);
        a.LoadRbp(Reg.RAX, -48);
        a.StoreRbp(-40, Reg.RAX);
        a.Bind(lgnext);
        a.LoadRbp(Reg.RAX, -32);
        a.Inc(Reg.RAX);
        a.StoreRbp(-32, Reg.RAX);
        a.Jmp(lglocked);

        a.Bind(lgreturn);
        a.LoadRbp(Reg.RAX, -40);
        a.Leave();
        a.Ret();

        a.Bind(lgempty);
        Runtime.Fatal(a, L, listEmpty);

        /// Sum of a list of Integers (wrapping on overflow)
        /// - rax = list to sum
        a.Bind(L.ListSumInt);
        a.Load(Reg.RCX, Reg.RAX, 0);
        a.Load(Reg.RSI, Reg.RAX, 16);
        // The sum starts at 0, so an empty list sums to 0.
        a.Xor(Reg.RAX, Reg.RAX);

        Label lsiloop = new();
        Label lsiend = new();
        a.Bind(lsiloop);
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.E, lsiend);
        a.Load(Reg.RDX, Reg.RSI, 0);
        // A plain add, so overflow wraps around with no error.
        a.Add(Reg.RAX, Reg.RDX);
        a.AddImm(Reg.RSI, 8);
        a.Dec(Reg.RCX);
        a.Jmp(lsiloop);

        a.Bind(lsiend);
        a.Ret();

        /// Sum of a list of Decimals
        /// - rax = list to sum
        Label lsdloop = new();
        Label lsdend = new();
        a.Bind(L.ListSumDec);
        a.Load(Reg.RCX, Reg.RAX, 0);
        a.Load(Reg.RSI, Reg.RAX, 16);
        a.Xor(Reg.RAX, Reg.RAX);
        // The sum starts at +0.0, so an empty list gives 0.0.
        a.MovqToXmm(0, Reg.RAX);

        a.Bind(lsdloop);
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.E, lsdend);
        a.Raw(new byte[] { 0xF2, 0x0F, 0x58, 0x06 }); // addsd xmm0, [rsi]
        a.AddImm(Reg.RSI, 8);
        a.Dec(Reg.RCX);
        a.Jmp(lsdloop);

        a.Bind(lsdend);
        a.MovqFromXmm(Reg.RAX, 0);
        a.Ret();

        /// join(list, by)
        /// - rax = List to iterate
        /// - rcx = string to join by
        ///
        /// Returns joined string
        Label jloop = new();
        Label jout = new();
        Label jnobyin = new();
        a.Bind(L.Join);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 48);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        // The result starts as the empty literal, so an empty list joins to "".
        a.LeaData(Reg.RAX, emptyStr);
        a.StoreRbp(-24, Reg.RAX);
        a.Xor(Reg.RAX, Reg.RAX);
        a.StoreRbp(-32, Reg.RAX);

        a.Bind(jloop);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LoadRbp(Reg.RCX, -32);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, jout);
        // The separator goes before every item except the first. For example, [a, b, c] joined by
        // ", " gives "a, b, c".
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.E, jnobyin);
        a.LoadRbp(Reg.RAX, -24);
        a.LoadRbp(Reg.RCX, -16);
        // Each concatenation makes a new string, so joining n items builds about 2n intermediate
        // strings.
        a.Call(L.StrConcat);
        a.StoreRbp(-24, Reg.RAX);

        a.Bind(jnobyin);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadRbp(Reg.RCX, -32);
        a.LoadIdx(Reg.RCX, Reg.RAX, Reg.RCX);
        a.LoadRbp(Reg.RAX, -24);
        a.Call(L.StrConcat);
        a.StoreRbp(-24, Reg.RAX);
        a.LoadRbp(Reg.RAX, -32);
        a.Inc(Reg.RAX);
        a.StoreRbp(-32, Reg.RAX);
        a.Jmp(jloop);

        a.Bind(jout);
        a.LoadRbp(Reg.RAX, -24);
        a.Leave();
        a.Ret();

        /// split, `textRef`.split(`by`); an empty `by` splits into letters.
        /// - rax = text
        /// - rcx = by
        ///
        /// Returns List of Strings
        Label ssltopgo = new();
        Label slptwo = new();
        Label slptbyfind = new();
        Label slptrest = new();
        Label slptdone = new();
        a.Bind(L.Split);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 48);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        a.Call(L.ListNew);
        a.StoreRbp(-24, Reg.RAX);

        a.LoadRbp(Reg.RCX, -16);
        a.Load(Reg.RDX, Reg.RCX, 0);
        a.Test(Reg.RDX, Reg.RDX);
        // A nonempty separator takes the find-and-cut path. An empty one splits into single
        // characters.
        a.Jcc(Cc.NE, slptwo);

        a.Xor(Reg.RAX, Reg.RAX);
        a.StoreRbp(-32, Reg.RAX);
        a.Bind(ssltopgo);

        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LoadRbp(Reg.RCX, -32);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, slptdone);

        // Each character becomes its own one-character string. Empty text gives an empty List.
        a.MovImm(Reg.RDX, 1);
        a.Call(L.StrPart);
        a.Mov(Reg.RCX, Reg.RAX);
        a.LoadRbp(Reg.RAX, -24);
        a.Call(L.ListAdd);
        a.LoadRbp(Reg.RAX, -32);
        a.Inc(Reg.RAX);
        a.StoreRbp(-32, Reg.RAX);
        a.Jmp(ssltopgo);

        a.Bind(slptwo);
        a.Bind(slptbyfind);
        a.LoadRbp(Reg.RAX, -8);
        a.LoadRbp(Reg.RCX, -16);
        // Searches the remaining text. A negative index means the separator is not in the rest.
        a.Call(L.StrFind);
        a.StoreRbp(-32, Reg.RAX); // idx
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.S, slptrest);
        // The piece before the separator, which may be empty, is added to the List.
        a.Mov(Reg.RDX, Reg.RAX);
        a.Xor(Reg.RCX, Reg.RCX);
        a.LoadRbp(Reg.RAX, -8);
        a.Call(L.StrPart);
        a.Mov(Reg.RCX, Reg.RAX);
        a.LoadRbp(Reg.RAX, -24);
        a.Call(L.ListAdd);
        a.LoadRbp(Reg.RCX, -16);
        a.Load(Reg.RCX, Reg.RCX, 0);
        a.LoadRbp(Reg.RAX, -32);
        // The rest of the text starts after the separator. The text saved at -8 is replaced by
        // that rest.
        a.Add(Reg.RCX, Reg.RAX);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Call(L.StrPart);
        a.StoreRbp(-8, Reg.RAX);
        a.Jmp(slptbyfind);

        a.Bind(slptrest);
        // Whatever is left after the last separator is added as the final piece, even if it is
        // empty. "a," split by "," gives ["a", ""].
        a.LoadRbp(Reg.RCX, -8);
        a.LoadRbp(Reg.RAX, -24);
        a.Call(L.ListAdd);

        a.Bind(slptdone);
        a.LoadRbp(Reg.RAX, -24);
        a.Leave();
        a.Ret();

        /// list_choose picks one random item out of a list (which must be
        /// non-empty: quits otherwise).
        /// - rax = the list
        /// Returns random item in rax.
        Label lcemptygo = new();
        a.Bind(L.ListChoose);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.E, lcemptygo);
        a.Push(Reg.RAX);
        a.Xor(Reg.RAX, Reg.RAX);
        // Picks a whole number in 0..count-1, then reads the item through ListGet.
        a.LeaMem(Reg.RCX, Reg.RDX, -1);
        a.Call(L.Pick);
        a.Mov(Reg.RCX, Reg.RAX);
        a.Pop(Reg.RAX);
        a.Jmp(L.ListGet);

        a.Bind(lcemptygo);
        Runtime.Fatal(a, L, listEmpty);

        /// list_shuffle Fisher-Yates-shuffles a list in place.
        /// - rax = the list
        Label lsustopgo = new();
        Label lsualldone = new();
        a.Bind(L.ListShuffle);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 32);
        a.StoreRbp(-8, Reg.RAX);
        a.Load(Reg.RCX, Reg.RAX, 0);
        // i starts at count - 1. A list of 0 or 1 items skips the loop.
        a.SubImm(Reg.RCX, 1);
        a.StoreRbp(-16, Reg.RCX);

        a.Bind(lsustopgo);
        a.LoadRbp(Reg.RCX, -16);
        a.Test(Reg.RCX, Reg.RCX);
        a.Jcc(Cc.LE, lsualldone);

        a.Xor(Reg.RAX, Reg.RAX);
        // j = Pick(0, i). Swapping items i and j for i going down to 1 gives a Fisher-Yates
        // shuffle.
        a.Call(L.Pick);

        a.LoadRbp(Reg.RDX, -8);
        a.Load(Reg.RDX, Reg.RDX, 16);
        // i is reloaded because Pick overwrites rcx.
        a.LoadRbp(Reg.RCX, -16);
        a.LoadIdx(Reg.RSI, Reg.RDX, Reg.RCX);
        a.LoadIdx(Reg.RDI, Reg.RDX, Reg.RAX);
        a.StoreIdx(Reg.RDX, Reg.RCX, Reg.RDI);
        a.StoreIdx(Reg.RDX, Reg.RAX, Reg.RSI);
        a.Dec(Reg.RCX);
        a.StoreRbp(-16, Reg.RCX);
        a.Jmp(lsustopgo);

        a.Bind(lsualldone);
        a.Leave();
        a.Ret();

        /// dict_new allocates a new empty Dictionary and returns its
        /// address in rax. Four words: used, capacity, keys, vals.
        a.Bind(L.DictNew);
        // Four words: used, capacity, keys and vals. The first ListAdd-style growth in dict_set
        // sets the arrays.
        a.MovImm(Reg.RDX, 32);
        a.Call(L.AllocRaw);
        a.Ret();

        /// dict_find, linear scan.
        /// - rax = dict
        /// - rcx = key
        ///
        /// Returns the index of key in rax, or -1 if not present.
        Label dlfind = new();
        Label dfound = new();
        Label dfoundd = new();
        a.Bind(L.DictFind);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 48);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        a.Xor(Reg.RAX, Reg.RAX);
        a.StoreRbp(-24, Reg.RAX);

        a.Bind(dlfind);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LoadRbp(Reg.RCX, -24);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, dfoundd);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RCX);
        a.LoadRbp(Reg.RCX, -16);
        // Keys are matched by text through StrEq, not by pointer. Each lookup is a linear scan.
        a.Call(L.StrEq);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NE, dfound);
        a.LoadRbp(Reg.RAX, -24);
        a.Inc(Reg.RAX);
        a.StoreRbp(-24, Reg.RAX);
        a.Jmp(dlfind);

        a.Bind(dfound);
        a.LoadRbp(Reg.RAX, -24);
        a.Leave();
        a.Ret();

        a.Bind(dfoundd);
        a.MovImm(Reg.RAX, -1);
        a.Leave();
        a.Ret();

        /// dict_get, returns the value for `rcx` in dict `rax`, or quits with a
        /// clear error message if it's not there (never silently returns
        /// 0/false).
        Label duoob = new();
        a.Bind(L.DictGet);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 32);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        a.Call(L.DictFind);
        a.Test(Reg.RAX, Reg.RAX);
        // A negative index means the key is missing. The error names that key.
        a.Jcc(Cc.S, duoob);

        a.LoadRbp(Reg.RDX, -8);
        a.Load(Reg.RDX, Reg.RDX, 24);
        a.LoadIdx(Reg.RAX, Reg.RDX, Reg.RAX);
        a.Leave();
        a.Ret();

        a.Bind(duoob);
        WriteErr(noKeyM1);
        // The key is written as-is between quotes in the message.
        a.LoadRbp(Reg.RAX, -16);
        WriteErrPtr();
        WriteErr(noKeyM2);
        Die();

        /// dict_get_or: dict rax, key rcx, default rdx - returns the value for
        /// `rcx` in dict `rax`, or default `rdx` if it's not there (never
        /// quits at all).
        Label dguok = new();
        a.Bind(L.DictGetOr);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 32);
        a.StoreRbp(-8, Reg.RAX);
        // The default is kept at -24 and returned untouched when the key is missing.
        a.StoreRbp(-24, Reg.RDX);
        a.Call(L.DictFind);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.S, dguok);

        a.LoadRbp(Reg.RDX, -8);
        a.Load(Reg.RDX, Reg.RDX, 24);
        a.LoadIdx(Reg.RAX, Reg.RDX, Reg.RAX);
        a.Leave();
        a.Ret();

        a.Bind(dguok);
        a.LoadRbp(Reg.RAX, -24);
        a.Leave();
        a.Ret();

        /// dict_set inserts or updates key.
        /// - rax = dict
        /// - rcx = key
        /// - rdx = value
        Label dsadd = new();
        Label dsdone = new();
        Label dsreplace = new();
        a.Bind(L.DictSet);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 64);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);
        a.StoreRbp(-24, Reg.RDX);
        a.Call(L.DictFind);
        a.Test(Reg.RAX, Reg.RAX);
        // An existing key only has its value replaced. Its position in insertion order is
        // unchanged.
        a.Jcc(Cc.NS, dsreplace);
        a.LoadRbp(Reg.RBX, -8);
        a.Load(Reg.RDX, Reg.RBX, 0);
        a.Load(Reg.RCX, Reg.RBX, 8);
        a.Cmp(Reg.RDX, Reg.RCX);
        a.Jcc(Cc.B, dsadd);
        a.Mov(Reg.RDX, Reg.RCX);
        a.Add(Reg.RDX, Reg.RDX);
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.NE, dsdone);
        // Capacity starts at 4 and doubles. The keys and vals arrays always share one capacity.
        a.MovImm(Reg.RDX, 4);

        a.Bind(dsdone);
        a.StoreRbp(-32, Reg.RDX); // newcap
        a.Shl(Reg.RDX, 3);
        a.Call(L.AllocRaw);
        a.StoreRbp(-40, Reg.RAX); // newkeys
        a.Mov(Reg.RDI, Reg.RAX);
        a.LoadRbp(Reg.RBX, -8);
        a.Load(Reg.RSI, Reg.RBX, 16);
        a.Load(Reg.RCX, Reg.RBX, 0);
        // Copies only the `used` keys into the new array.
        a.Raw(new byte[] { 0xF3, 0x48, 0xA5 }); // rep movsq
        a.LoadRbp(Reg.RDX, -32);
        a.Shl(Reg.RDX, 3);
        a.Call(L.AllocRaw);
        a.StoreRbp(-48, Reg.RAX); // newvals
        a.Mov(Reg.RDI, Reg.RAX);
        a.LoadRbp(Reg.RBX, -8);
        a.Load(Reg.RSI, Reg.RBX, 24);
        a.Load(Reg.RCX, Reg.RBX, 0);
        // Copies the matching `used` values in the same way.
        a.Raw(new byte[] { 0xF3, 0x48, 0xA5 }); // rep movsq

        a.LoadRbp(Reg.RBX, -8);
        a.LoadRbp(Reg.RAX, -40);
        a.Store(Reg.RBX, 16, Reg.RAX);
        a.LoadRbp(Reg.RAX, -48);
        a.Store(Reg.RBX, 24, Reg.RAX);
        a.LoadRbp(Reg.RAX, -32);
        a.Store(Reg.RBX, 8, Reg.RAX);

        a.Bind(dsadd);
        a.LoadRbp(Reg.RBX, -8);
        a.Load(Reg.RDX, Reg.RBX, 0);
        a.Load(Reg.RAX, Reg.RBX, 16);
        a.LoadRbp(Reg.RCX, -16);
        // The new key and value go at the same index `used`, which keeps the two arrays parallel.
        a.StoreIdx(Reg.RAX, Reg.RDX, Reg.RCX);
        a.Load(Reg.RAX, Reg.RBX, 24);
        a.LoadRbp(Reg.RCX, -24);
        a.StoreIdx(Reg.RAX, Reg.RDX, Reg.RCX);
        a.Inc(Reg.RDX);
        a.Store(Reg.RBX, 0, Reg.RDX);
        a.Leave();
        a.Ret();

        a.Bind(dsreplace);
        a.LoadRbp(Reg.RBX, -8);
        a.Load(Reg.RDX, Reg.RBX, 24);
        a.LoadRbp(Reg.RCX, -24);
        a.StoreIdx(Reg.RDX, Reg.RAX, Reg.RCX);
        a.Leave();
        a.Ret();

        /// dict_remove removes key in place, preserving the insertion order
        /// of what's left, if it's there (no-op otherwise).
        Label dkend = new();
        a.Bind(L.DictRemove);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 32);
        a.StoreRbp(-8, Reg.RAX);
        a.Call(L.DictFind);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.S, dkend);

        a.LoadRbp(Reg.RBX, -8);
        a.Load(Reg.RDX, Reg.RBX, 0);
        a.Mov(Reg.RCX, Reg.RDX);
        a.Sub(Reg.RCX, Reg.RAX);
        // Both arrays are shifted down by this same count, so the key/value pairs stay lined up
        // and in order.
        a.SubImm(Reg.RCX, 1); // count after the one being removed
        a.StoreRbp(-16, Reg.RCX);

        a.Load(Reg.RDI, Reg.RBX, 16);
        a.Mov(Reg.RSI, Reg.RAX);
        a.Shl(Reg.RSI, 3);
        a.Add(Reg.RDI, Reg.RSI);
        a.LeaMem(Reg.RSI, Reg.RDI, 8);
        a.LoadRbp(Reg.RCX, -16);
        a.Raw(new byte[] { 0xF3, 0x48, 0xA5 }); // rep movsq

        a.Load(Reg.RDI, Reg.RBX, 24);
        a.Mov(Reg.RSI, Reg.RAX);
        a.Shl(Reg.RSI, 3);
        a.Add(Reg.RDI, Reg.RSI);
        a.LeaMem(Reg.RSI, Reg.RDI, 8);
        a.LoadRbp(Reg.RCX, -16);
        a.Raw(new byte[] { 0xF3, 0x48, 0xA5 }); // rep movsq

        // The count is lowered only after both shifts are done.
        a.Load(Reg.RDX, Reg.RBX, 0);
        a.SubImm(Reg.RDX, 1);
        a.Store(Reg.RBX, 0, Reg.RDX);

        a.Bind(dkend);
        a.Leave();
        a.Ret();

        /// dict_keys/_values: a fresh List over the same items.
        /// - rax = dict
        /// Returns a List in rax.
        EmitDictToList(L.DictKeys, 16);
        EmitDictToList(L.DictValues, 24);

        /// dict_copy, a fresh, independent copy of a dictionary (for passing to
        /// a function, so the callee mutating it doesn't affect the caller's
        /// original): the keys/vals arrays are copied into freshly allocated
        /// ones, the keys themselves (strings) are still shared, as intended.
        /// - rax = dict
        /// Returns a new dict in rax.
        Label dcloop = new();
        Label dcdone = new();
        a.Bind(L.DictCopy);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 32);
        a.StoreRbp(-8, Reg.RAX);
        a.Call(L.DictNew);
        a.StoreRbp(-16, Reg.RAX);
        a.Xor(Reg.RAX, Reg.RAX);
        a.StoreRbp(-24, Reg.RAX);
        a.Bind(dcloop);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LoadRbp(Reg.RCX, -24);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, dcdone);
        a.Load(Reg.RDX, Reg.RAX, 24);
        a.LoadIdx(Reg.RDX, Reg.RDX, Reg.RCX);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RCX, Reg.RAX, Reg.RCX);
        a.LoadRbp(Reg.RAX, -16);
        // Rebuilding through dict_set gives the copy its own arrays in the same order. Each insert
        // also does a linear search, so copying n entries does about n²/2 comparisons.
        a.Call(L.DictSet);
        a.LoadRbp(Reg.RAX, -24);
        a.Inc(Reg.RAX);
        a.StoreRbp(-24, Reg.RAX);
        a.Jmp(dcloop);

        a.Bind(dcdone);
        a.LoadRbp(Reg.RAX, -16);
        a.Leave();
        a.Ret();

        /// list_copy, the same "fresh, independent copy" shape as DictCopy,
        /// for a List: a fresh backing array, same contents.
        /// - rax = list
        /// Returns a new list in rax.
        Label lcloop = new();
        Label lcdone = new();
        a.Bind(L.ListCopy);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 32);
        a.StoreRbp(-8, Reg.RAX);
        a.Call(L.ListNew);
        a.StoreRbp(-16, Reg.RAX);
        a.Xor(Reg.RAX, Reg.RAX);
        a.StoreRbp(-24, Reg.RAX);
        a.Bind(lcloop);
        a.LoadRbp(Reg.RAX, -8);
        a.Load(Reg.RDX, Reg.RAX, 0);
        a.LoadRbp(Reg.RCX, -24);
        a.Cmp(Reg.RCX, Reg.RDX);
        a.Jcc(Cc.AE, lcdone);
        a.Load(Reg.RAX, Reg.RAX, 16);
        a.LoadIdx(Reg.RCX, Reg.RAX, Reg.RCX);
        a.LoadRbp(Reg.RAX, -16);
        // Each item is added through ListAdd, so the copy gets its own array and grows it as
        // needed.
        a.Call(L.ListAdd);
        a.LoadRbp(Reg.RAX, -24);
        a.Inc(Reg.RAX);
        a.StoreRbp(-24, Reg.RAX);
        a.Jmp(lcloop);

        a.Bind(lcdone);
        a.LoadRbp(Reg.RAX, -16);
        a.Leave();
        a.Ret();

        a.Bind(L.NullRec);
        // Reached when a Form that is Nobody is used for a field. It quits with a message.
        Runtime.Fatal(a, L, formEmptyMsg);
    }
}

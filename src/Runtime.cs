using System;

namespace Lorlevio;

public static class Runtime
{
    internal static bool keepOpen; // set in Emit; tested at fatal-error sites
    internal static int ArenaPtr;   // set in Emit; data offset of the arena's next-free cell

    // Write `msg` to stderr, optionally wait for Enter, then exit(1).
    internal static void Fatal(Asm a, RuntimeLabels L, int msg)
    {
        // Strings are stored as [8-byte length][bytes], so the length goes in rdx and the data
        // pointer is msg+8.
        a.LeaData(Reg.RAX, msg);
        a.Raw(0x48, 0x8B, 0x10);                // mov rdx,[rax]  (length prefix)
        a.Raw(0x48, 0x8D, 0x70, 0x08);          // lea rsi,[rax+8]
        // Fd 2 sends the message to stderr.
        a.MovImm(Reg.RDI, 2);
        a.Call(L.OsWrite);
        // The pause happens before exit so a console window stays readable until Enter is pressed.
        if (keepOpen) a.Call(L.Pause);
        a.MovImm(Reg.RDI, 1);
        a.Call(L.OsExit);
    }

    public static void Emit(Asm a, RuntimeLabels L, bool windows, bool pause = false)
    {
        // Fatal reads keepOpen while it emits code, so this must be set before any Fatal site
        // below is emitted.
        keepOpen = pause;

        int nlByte = a.DataBytes(new[] { (byte)'\n' });
        // Zero "next free" marks the arena as not yet set up, and AllocStr sets it up on its first
        // call.
        int arenaCell = a.DataBytes(new byte[16]);   // [0]=next free, [1]=end
        int arenaEnd = arenaCell + 8;
        ArenaPtr = arenaCell;
        int sCorrect = a.Str("Correct");
        int sWrong = a.Str("Wrong");
        int sDivZero = a.Str("Velberex: You can't divide by zero. See me after class.\n");
        int sOutOfPaper = a.Str("Velberex: I've run out of paper. (Your program used too much memory.)\n");
        int sBadInput = a.Str("Velberex: That's not a number. Try again.");
        int sEof = a.Str("Velberex: Nobody is answering. I'm leaving.\n");

        // --- OsWrite(rdi=fd, rsi=buf, rdx=len); returns nbytes in rax --------------------------------
        a.Bind(L.OsWrite);
        if (!windows)
        {
            a.MovImm(Reg.RAX, 1);
            a.Syscall();
            a.Ret();
        }
        else
        {
            // fd 1 -> STD_OUTPUT_HANDLE, fd 2 -> STD_ERROR_HANDLE
            a.Push(Reg.RBP);
            a.Mov(Reg.RBP, Reg.RSP);
            // Win64 calls need rsp 16-aligned. The original rsp is restored from rbp at the end.
            a.Raw(0x48, 0x83, 0xE4, 0xF0);      // and rsp,-16
            a.Raw(0x48, 0x83, 0xEC, 0x40);      // sub rsp,64 (32 shadow + 5th arg + alignment)
            // rsi and rdx are volatile across GetStdHandle, so they are kept on the stack and
            // reloaded as WriteFile's buffer and length.
            a.Raw(0x48, 0x89, 0x74, 0x24, 0x28); // save rsi
            a.Raw(0x48, 0x89, 0x54, 0x24, 0x30); // save rdx
            // GetStdHandle takes -10 - fd, so fd 1 becomes -11 (stdout) and fd 2 becomes -12
            // (stderr).
            a.Mov(Reg.RCX, Reg.RDI);
            a.Neg(Reg.RCX);
            a.Raw(0x48, 0x83, 0xE9, 0x0A);      // -> -10 / -11 / -12
            a.CallIat(0);                        // GetStdHandle
            a.Mov(Reg.RCX, Reg.RAX);
            a.Raw(0x48, 0x8B, 0x54, 0x24, 0x28);
            a.Raw(0x4C, 0x8B, 0x44, 0x24, 0x30);
            // [rsp+56] receives WriteFile's byte count.
            a.Raw(0x4C, 0x8D, 0x4C, 0x24, 0x38); // lpNumberOfBytesWritten
            // The fifth argument sits just above the 32-byte shadow area.
            a.Raw(0x48, 0xC7, 0x44, 0x24, 0x20, 0, 0, 0, 0); // lpOverlapped = NULL
            a.CallIat(1);                        // WriteFile
            a.Mov(Reg.RSP, Reg.RBP);
            a.Pop(Reg.RBP);
            a.Ret();
        }

        // --- OsRead(rsi=buf, rdx=len): read from stdin; rax = bytes read (<= 0 on EOF/error) ----------
        a.Bind(L.OsRead);
        if (!windows)
        {
            a.Xor(Reg.RAX, Reg.RAX);             // read
            a.Xor(Reg.RDI, Reg.RDI);             // fd 0
            a.Syscall();
            a.Ret();
        }
        else
        {
            a.Push(Reg.RBP);
            a.Mov(Reg.RBP, Reg.RSP);
            a.Raw(0x48, 0x83, 0xE4, 0xF0);
            a.Raw(0x48, 0x83, 0xEC, 0x40);      // 32 shadow + 8-byte slot + 8 for the saved temp (16 aligned)
            a.Raw(0x48, 0x89, 0x74, 0x24, 0x28);
            a.Raw(0x48, 0x89, 0x54, 0x24, 0x30);
            a.MovImm(Reg.RCX, -10);
            a.CallIat(0);                        // GetStdHandle(STD_INPUT_HANDLE)
            a.Mov(Reg.RCX, Reg.RAX);
            a.Raw(0x48, 0x8B, 0x54, 0x24, 0x28);
            a.Raw(0x4C, 0x8B, 0x44, 0x24, 0x30);
            a.Raw(0x4C, 0x8D, 0x4C, 0x24, 0x38);
            a.Raw(0x48, 0xC7, 0x44, 0x24, 0x20, 0, 0, 0, 0);  // lpOverlapped = NULL
            // initialize the nNumberOfBytesRead slot so a failed read reports 0 bytes
            a.Raw(0x48, 0xC7, 0x44, 0x24, 0x38, 0, 0, 0, 0);  // [rsp+56] = 0
            a.CallIat(3);                        // ReadFile
            // The byte count comes from the out-slot, not from ReadFile's BOOL result.
            a.Raw(0x48, 0x8B, 0x44, 0x24, 0x38); // rax = [rsp+56]
            a.Mov(Reg.RSP, Reg.RBP);
            a.Pop(Reg.RBP);
            a.Ret();
        }

        // --- OsExit(rdi = code) ------------------------------------------------------------------
        a.Bind(L.OsExit);
        if (!windows)
        {
            a.MovImm(Reg.RAX, 60);
            // exit does not return, so no ret follows.
            a.Syscall();
        }
        else
        {
            a.Mov(Reg.RCX, Reg.RDI);
            // Align and reserve shadow space for ExitProcess. It does not return, so no frame is
            // restored.
            a.Raw(0x48, 0x83, 0xE4, 0xF0);
            a.Raw(0x48, 0x83, 0xEC, 0x20);
            a.CallIat(2);                        // ExitProcess
        }

        // --- PrintInt(rax): decimal + newline ---------------------------------------------------
        void EmitPrintInt(Label entry, bool newline)
        {
        var digit = new Label();
        var digitLoop = new Label();
        var neg = new Label();
        a.Bind(entry);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        // The digit buffer grows down from rbp. 48 bytes hold a sign, 20 digits and the newline.
        a.SubImm(Reg.RSP, 48);                   // room for the digit buffer below rbp
        a.Raw(0x48, 0x8D, 0x7D, 0xFF);           // lea rdi,[rbp-1]
        // The newline is always written at rbp-1. SayInt leaves it out by shortening the length.
        a.Raw(0xC6, 0x07, 0x0A);                 // mov byte [rdi],10
        // rbx keeps the signed input for the sign test after the loop. rbx is clobbered.
        a.Mov(Reg.RBX, Reg.RAX);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NS, digit);
        // For the most negative value, neg leaves the bit pattern unchanged, and the unsigned div
        // below still yields its magnitude.
        a.Neg(Reg.RAX);
        a.Bind(digit);
        a.MovImm(Reg.RCX, 10);
        // The loop runs at least once, so 0 prints as "0".
        a.Bind(digitLoop);
        a.Xor(Reg.RDX, Reg.RDX);
        a.Div(Reg.RCX);
        a.Raw(0x80, 0xC2, 0x30);                 // add dl,'0'
        a.Raw(0x48, 0xFF, 0xCF);                 // dec rdi
        a.Raw(0x88, 0x17);                       // mov [rdi],dl
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NE, digitLoop);
        a.Test(Reg.RBX, Reg.RBX);
        a.Jcc(Cc.NS, neg);
        a.Raw(0x48, 0xFF, 0xCF);                 // dec rdi
        a.Raw(0xC6, 0x07, 0x2D);                 // mov byte [rdi],'-'
        a.Bind(neg);
        a.Mov(Reg.RSI, Reg.RDI);
        a.Mov(Reg.RDX, Reg.RBP);
        // The length is rbp - rdi. For -42 the bytes are "-42\n", so the length is 4 (3 for
        // SayInt).
        a.Sub(Reg.RDX, Reg.RDI);
        if (!newline) a.Raw(0x48, 0xFF, 0xCA);   // dec rdx: drop the trailing '\n'
        a.MovImm(Reg.RDI, 1);
        a.Call(L.OsWrite);
        a.Leave();
        a.Ret();
        }

        EmitPrintInt(L.PrintInt, true);
        EmitPrintInt(L.SayInt, false);

        // --- PrintStr(rax): string + newline ------------------------------------------------------
        a.Bind(L.PrintStr);
        a.Raw(0x48, 0x8B, 0x10);                // mov rdx,[rax]
        a.Raw(0x48, 0x8D, 0x70, 0x08);
        a.MovImm(Reg.RDI, 1);
        a.Call(L.OsWrite);
        // The newline is a second write from a 1-byte data cell, because the string has no room
        // for it.
        a.LeaData(Reg.RSI, nlByte);
        a.MovImm(Reg.RDX, 1);
        a.MovImm(Reg.RDI, 1);
        a.Call(L.OsWrite);
        a.Ret();

        // --- SayStr (no newline) ---------------------------------------------------------------
        a.Bind(L.SayStr);
        a.Raw(0x48, 0x8B, 0x10);
        a.Raw(0x48, 0x8D, 0x70, 0x08);
        a.MovImm(Reg.RDI, 1);
        // Tail jump: OsWrite's ret returns straight to SayStr's caller.
        a.Jmp(L.OsWrite);

        // --- PrintBool / SayBool / BoolToStr ------------------------------------------------------
        var printFalse = new Label();
        var sayFalse = new Label();
        var bFalse = new Label();
        a.Bind(L.PrintBool);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.E, printFalse);
        a.LeaData(Reg.RAX, sCorrect);
        a.Jmp(L.PrintStr);
        a.Bind(printFalse);
        a.LeaData(Reg.RAX, sWrong);
        a.Jmp(L.PrintStr);

        a.Bind(L.SayBool);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.E, sayFalse);
        a.LeaData(Reg.RAX, sCorrect);
        a.Jmp(L.SayStr);
        a.Bind(sayFalse);
        a.LeaData(Reg.RAX, sWrong);
        a.Jmp(L.SayStr);

        a.Bind(L.BoolToStr);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.E, bFalse);
        a.LeaData(Reg.RAX, sCorrect);
        a.Ret();
        a.Bind(bFalse);
        a.LeaData(Reg.RAX, sWrong);
        a.Ret();

        // --- StrEq(rax, rcx) -> rax 1/0 ----------------------------------------------------------
        var seNo = new Label();
        a.Bind(L.StrEq);
        a.Raw(0x48, 0x8B, 0x10);                // mov rdx,[rax]
        // Different lengths mean unequal without comparing bytes.
        a.Raw(0x48, 0x3B, 0x11);                // cmp rdx,[rcx] (len)
        a.Jcc(Cc.NE, seNo);
        a.Raw(0x48, 0x8D, 0x70, 0x08);
        a.Raw(0x48, 0x8D, 0x79, 0x08);
        a.Mov(Reg.RCX, Reg.RDX);
        // With a length of 0 the flags still hold ZF=1 from the length compare, so two empty
        // strings are equal.
        a.Raw(0xF3, 0xA6);                      // repe cmpsb
        a.Jcc(Cc.NE, seNo);
        a.MovImm(Reg.RAX, 1);
        a.Ret();
        a.Bind(seNo);
        a.Xor(Reg.RAX, Reg.RAX);
        a.Ret();

        // --- errors ---------------------------------------------------------------------------------
        a.Bind(L.DivZero);
        Fatal(a, L, sDivZero);
        a.Bind(L.OutOfPaper);
        Fatal(a, L, sOutOfPaper);

        // --- AllocStr(rdx=n) -> rax = string pointer in the arena ---------------------------------
        // String layout: [8-byte length][n data bytes][NUL]; the arena grows upward, never reclaimed.
        var allocInit = new Label();
        a.Bind(L.AllocStr);
        // AllocStr uses only rax and rcx. Callers rely on rdx, rsi, rdi and rbx surviving it.
        a.LoadData(Reg.RAX, arenaCell);           // next free pointer
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NE, allocInit);
        a.LeaArena(Reg.RAX, 0);
        a.LeaArena(Reg.RCX, 33554432);            // arena end (32 MiB)
        a.StoreData(arenaEnd, Reg.RCX);
        a.Bind(allocInit);
        // Size is (n+16) & -8, which keeps "next" 8-aligned. For n=5: 21&-8 = 16 >= 8+5+1. For
        // n=8: 24 >= 17.
        a.Raw(0x48, 0x8D, 0x4A, 0x10);            // lea rcx,[rdx+16]   align(n+8)+8: prefix + data + NUL
        a.Raw(0x48, 0x83, 0xE1, 0xF8);            // and rcx,-8
        a.Add(Reg.RCX, Reg.RAX);                  // rcx = new next
        a.CmpRegData(Reg.RCX, arenaEnd);
        // This is an unsigned compare against the end set on the first call. Going past 32 MiB
        // goes to the fatal memory message.
        a.Jcc(Cc.A, L.OutOfPaper);
        a.StoreData(arenaCell, Reg.RCX);
        a.Raw(0x48, 0x89, 0x10);                  // mov [rax],rdx (length prefix)
        // The NUL lies at offset 8+n inside the rounded block, so it never spills into the next
        // string.
        a.Raw(0xC6, 0x44, 0x10, 0x08, 0x00);      // mov byte [rax+8+rdx],0 (NUL terminator)
        a.Ret();

        // --- IntToStr(rax) -> rax = string pointer (allocator-backed) -----------------------------
        var itsToRev = new Label();
        var itsRev = new Label();
        var itsNeg = new Label();
        a.Bind(L.IntToStr);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 48);                   // room for the digit buffer below rbp
        // Unlike PrintInt there is no newline slot, so the digits end right at rbp.
        a.Mov(Reg.RDI, Reg.RBP);                 // digits end at rbp (exclusive)
        a.Mov(Reg.RBX, Reg.RAX);                 // rbx = original value (for sign)
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NS, itsToRev);
        a.Neg(Reg.RAX);
        a.Bind(itsToRev);
        a.MovImm(Reg.RCX, 10);
        a.Bind(itsRev);
        a.Xor(Reg.RDX, Reg.RDX);
        a.Div(Reg.RCX);
        a.Raw(0x80, 0xC2, 0x30);
        a.Raw(0x48, 0xFF, 0xCF);
        a.Raw(0x88, 0x17);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.NE, itsRev);
        a.Test(Reg.RBX, Reg.RBX);
        a.Jcc(Cc.NS, itsNeg);
        a.Raw(0x48, 0xFF, 0xCF);
        a.Raw(0xC6, 0x07, 0x2D);
        a.Bind(itsNeg);
        a.Mov(Reg.RSI, Reg.RDI);                 // src
        a.Mov(Reg.RDX, Reg.RBP);
        a.Sub(Reg.RDX, Reg.RDI);                 // n = count
        // AllocStr keeps rsi and rdx, so the source pointer and count are still valid for the
        // copy.
        a.Call(L.AllocStr);                       // rax = new string
        a.Raw(0x48, 0x8D, 0x78, 0x08);            // lea rdi,[rax+8] (dst data)
        a.Mov(Reg.RCX, Reg.RDX);
        a.Raw(0xF3, 0xA4);                        // rep movsb
        a.Leave();
        a.Ret();

        // --- StrConcat(rax=a, rcx=b) -> rax = new allocator-backed string -------------------------
        a.Bind(L.StrConcat);
        // rsi and rbx are not touched by AllocStr, so both inputs survive the call.
        a.Mov(Reg.RSI, Reg.RAX);                  // save a (AllocStr clobbers rax)
        a.Mov(Reg.RBX, Reg.RCX);                  // save b
        a.Raw(0x48, 0x8B, 0x16);                  // rdx = [a+0]
        // The result length is len(a)+len(b). For "ab"+"cde" it is 5.
        a.Raw(0x48, 0x03, 0x13);                  // add rdx,[rbx+0]
        a.Call(L.AllocStr);                       // rax = new string
        a.Raw(0x48, 0x8D, 0x78, 0x08);            // lea rdi,[rax+8] (dst data)
        a.Raw(0x48, 0x8B, 0x0E);                  // rcx = [a+0]
        a.Raw(0x48, 0x83, 0xC6, 0x08);            // add rsi,8 (a data)
        // After copying a, rdi points at the slot for b's first byte, so the second copy appends
        // directly.
        a.Raw(0xF3, 0xA4);                        // rep movsb (copy a)
        a.Raw(0x48, 0x8B, 0x0B);                  // rcx = [b+0]
        a.Raw(0x48, 0x8D, 0x73, 0x08);            // lea rsi,[rbx+8] (b data)
        a.Raw(0xF3, 0xA4);                        // rep movsb (copy b)
        // The NUL terminator was already placed by AllocStr.
        a.Ret();

        // --- ReadLine() -> rax = Velberex string (bytes up to '\n' or EOF, CR dropped); rdx = 1 at bare EOF
        var rlLoop = new Label();
        var rlEof = new Label();
        var rlNl = new Label();
        var rlDone = new Label();
        a.Bind(L.ReadLine);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        // Layout: [rbp-1024] is the line buffer, [rbp-1032] the EOF/"got bytes" flag, and
        // [rbp-1040] the one-byte read slot.
        a.SubImm(Reg.RSP, 1056);                 // 32 scratch + 1024 buffer
        a.MovImm(Reg.RBX, 0);                    // rbx = length read
        a.Raw(0x48, 0xC7, 0x85, 0xF8, 0xFB, 0xFF, 0xFF, 0, 0, 0, 0);  // mov qword [rbp-1032],0 (eof flag)
        a.Bind(rlLoop);
        a.Raw(0x48, 0x8D, 0xB5, 0xF0, 0xFB, 0xFF, 0xFF); // lea rsi,[rbp-1040]
        // Reading one byte at a time means nothing past the newline is consumed from stdin.
        a.MovImm(Reg.RDX, 1);
        a.Call(L.OsRead);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.LE, rlEof);
        // The flag means "this call read at least one byte". The EOF path flips it.
        a.Raw(0x48, 0xC7, 0x85, 0xF8, 0xFB, 0xFF, 0xFF, 1, 0, 0, 0);  // mov qword [rbp-1032],1 (any bytes this call)
        a.Raw(0x0F, 0xB6, 0x85, 0xF0, 0xFB, 0xFF, 0xFF); // movzx eax,byte [rbp-1040]
        a.Raw(0x3C, 0x0A);                       // cmp al,0x0A
        a.Jcc(Cc.E, rlNl);
        a.Raw(0x3C, 0x0D);                       // cmp al,0x0D
        a.Jcc(Cc.E, rlLoop);                     // CR: discard
        a.Raw(0x48, 0x81, 0xFB, 0xFF, 0x03, 0x00, 0x00); // cmp rbx,1023
        // At most 1023 bytes are kept. The rest of the line is still consumed up to the newline,
        // so the next read starts on a fresh line.
        a.Jcc(Cc.GE, rlLoop);                    // keep reading but drop excess
        a.Raw(0x88, 0x84, 0x1D, 0x00, 0xFC, 0xFF, 0xFF); // mov [rbp+rbx-1024],al
        a.Raw(0x48, 0xFF, 0xC3);                 // inc rbx
        a.Jmp(rlLoop);
        a.Bind(rlEof);
        a.Raw(0x48, 0x8B, 0x85, 0xF8, 0xFB, 0xFF, 0xFF); // mov rax,[rbp-1032] (flag)
        // After the flip, 1 means EOF with no bytes at all. A last line without a newline is
        // returned with rdx=0.
        a.XorImm8(Reg.RAX, 1);                   // 1 if we read nothing
        a.Raw(0x48, 0x89, 0x85, 0xF8, 0xFB, 0xFF, 0xFF); // store flag back
        a.Jmp(rlDone);
        a.Bind(rlNl);
        // A newline always reports rdx=0, even for an empty line.
        a.Raw(0x48, 0xC7, 0x85, 0xF8, 0xFB, 0xFF, 0xFF, 0, 0, 0, 0); // mov qword [rbp-1032],0
        a.Bind(rlDone);
        a.Mov(Reg.RDX, Reg.RBX);
        a.Call(L.AllocStr);                       // rax = new string
        a.Raw(0x48, 0x8D, 0x78, 0x08);            // lea rdi,[rax+8] (dst data)
        a.Raw(0x48, 0x8D, 0xB5, 0x00, 0xFC, 0xFF, 0xFF); // lea rsi,[rbp-1024] (src data)
        a.Mov(Reg.RCX, Reg.RBX);
        a.Raw(0xF3, 0xA4);                       // rep movsb
        // rdx is loaded after AllocStr and the copy, so the flag is the last value set.
        a.Raw(0x48, 0x8B, 0x95, 0xF8, 0xFB, 0xFF, 0xFF); // mov rdx,[rbp-1032]
        a.Leave();
        a.Ret();

        // --- ParseInt(rax=ptr) -> rax = number (wraps), rdx = 1 clean / 0 bad input ---------------
        var piDigits = new Label();
        var piBad = new Label();
        var piSignDone = new Label();
        var piDone = new Label();
        a.Bind(L.ParseInt);
        a.Mov(Reg.RSI, Reg.RAX);
        a.Raw(0x48, 0x8B, 0x0E);                 // mov rcx,[rsi] (len)
        a.Raw(0x48, 0x83, 0xC6, 0x08);            // add rsi,8 (data)
        a.Xor(Reg.RAX, Reg.RAX);                  // accumulator
        a.Xor(Reg.RDI, Reg.RDI);                  // sign flag
        a.Test(Reg.RCX, Reg.RCX);
        // An empty string is bad input.
        a.Jcc(Cc.E, piBad);
        a.Raw(0x8A, 0x1E);                       // mov bl,[rsi]
        a.Raw(0x80, 0xFB, 0x2D);                 // cmp bl,'-'
        a.Jcc(Cc.NE, piSignDone);
        a.MovImm(Reg.RDI, 1);
        a.Raw(0x48, 0xFF, 0xC6);                 // inc rsi
        a.Raw(0x48, 0xFF, 0xC9);                 // dec rcx
        a.Test(Reg.RCX, Reg.RCX);
        // A lone "-" is bad input. A leading '+' or spaces are not accepted.
        a.Jcc(Cc.E, piBad);
        a.Bind(piSignDone);
        a.Bind(piDigits);
        a.Raw(0x48, 0x0F, 0xB6, 0x1E);           // movzx rbx,byte [rsi]
        // Subtracting '0' as an unsigned value turns any byte below '0' into a huge number, so one
        // "above 9" test rejects every non-digit.
        a.Raw(0x48, 0x83, 0xEB, 0x30);            // sub rbx,'0'
        a.Raw(0x48, 0x83, 0xFB, 0x09);            // cmp rbx,9
        a.Jcc(Cc.A, piBad);
        // Overflow wraps silently. Only the format is checked.
        a.Raw(0x48, 0x6B, 0xC0, 0x0A);            // imul rax,rax,10
        a.Add(Reg.RAX, Reg.RBX);
        a.Raw(0x48, 0xFF, 0xC6);                 // inc rsi
        a.Raw(0x48, 0xFF, 0xC9);                 // dec rcx
        a.Jcc(Cc.NE, piDigits);
        a.Test(Reg.RDI, Reg.RDI);
        a.Jcc(Cc.E, piDone);
        // "-12" builds 12 here and is then negated to -12.
        a.Neg(Reg.RAX);
        a.Bind(piDone);
        a.MovImm(Reg.RDX, 1);
        a.Ret();
        a.Bind(piBad);
        a.Xor(Reg.RAX, Reg.RAX);
        a.Xor(Reg.RDX, Reg.RDX);
        a.Ret();

        // --- ListenNumber() -> rax = Velberex number; loops re-prompt on bad input --------------------
        var lnAgain = new Label();
        var lnGot = new Label();
        var lnEof = new Label();
        a.Bind(L.ListenNumber);
        a.Bind(lnAgain);
        a.Call(L.ReadLine);
        a.Test(Reg.RDX, Reg.RDX);
        // EOF with nothing read is fatal rather than an endless re-prompt.
        a.Jcc(Cc.NE, lnEof);
        a.Call(L.ParseInt);
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.NE, lnGot);
        a.LeaData(Reg.RAX, sBadInput);
        // After a bad number the prompt message is shown and a new line is read.
        a.Call(L.PrintStr);
        a.Jmp(lnAgain);
        a.Bind(lnGot);
        a.Ret();
        a.Bind(lnEof);
        Fatal(a, L, sEof);

        // --- TextRuntime addendum: Pause/StrUpper/StrLower/StrFind/StrPart/StrTrim -------------
        EmitText(a, L);
        // The extra routines are emitted after all the labels they may call have been bound here.
        RuntimeExt.Emit(a, L);
    }

    private static void EmitText(Asm a, RuntimeLabels L)
    {
        int pauseMsg = a.Str("\nPress Enter to close this window...");

        // --- Pause(): print the message, read bytes until Enter (or EOF) -----------------------
        var pLoop = new Label();
        var pDone = new Label();
        a.Bind(L.Pause);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 32);
        a.LeaData(Reg.RAX, pauseMsg);
        a.Call(L.SayStr);
        a.Bind(pLoop);
        a.Raw(0x48, 0x8D, 0x75, 0xF8);            // lea rsi,[rbp-8]
        a.MovImm(Reg.RDX, 1);
        a.Call(L.OsRead);
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.LE, pDone);
        // The wait stops at LF or at EOF/read failure, so a closed stdin never hangs here.
        a.Raw(0x80, 0x7D, 0xF8, 0x0A);            // cmp byte [rbp-8],10  (Enter = LF)
        a.Jcc(Cc.NE, pLoop);
        a.Bind(pDone);
        a.Leave();
        a.Ret();

        // --- StrUpper / StrLower(rax=ptr) -> rax = new string ----------------------------------
        void EmitCase(Label entry, bool upper)
        {
            var cLoop = new Label();
            var cSel = new Label();
            var cDone = new Label();
            a.Bind(entry);
            a.Mov(Reg.RSI, Reg.RAX);
            a.Raw(0x48, 0x8B, 0x16);              // mov rdx,[rsi] (len)
            // AllocStr keeps rsi and rdx, so the source and length are still valid. The returned
            // string already has its NUL.
            a.Call(L.AllocStr);                   // rax = new string
            a.Mov(Reg.RCX, Reg.RDX);              // rcx = n
            a.Test(Reg.RCX, Reg.RCX);
            // Empty input skips the loop, which would otherwise count rcx down from 0.
            a.Jcc(Cc.E, cDone);
            a.Raw(0x48, 0x8D, 0x78, 0x08);        // lea rdi,[rax+8] (dst data)
            a.Raw(0x48, 0x83, 0xC6, 0x08);        // add rsi,8 (src data)
            a.Bind(cLoop);
            a.Raw(0x8A, 0x1E);                    // mov bl,[rsi]
            if (upper)
            {
                a.Raw(0x80, 0xFB, 0x61);          // cmp bl,'a'
                // Only ASCII letters change. Other bytes, including UTF-8 bytes, are copied
                // unchanged.
                a.Jcc(Cc.B, cSel);
                a.Raw(0x80, 0xFB, 0x7A);          // cmp bl,'z'
                a.Jcc(Cc.A, cSel);
                a.Raw(0x80, 0xEB, 0x20);          // sub bl,32
            }
            else
            {
                a.Raw(0x80, 0xFB, 0x41);          // cmp bl,'A'
                a.Jcc(Cc.B, cSel);
                a.Raw(0x80, 0xFB, 0x5A);          // cmp bl,'Z'
                a.Jcc(Cc.A, cSel);
                a.Raw(0x80, 0xC3, 0x20);          // add bl,32
            }
            a.Bind(cSel);
            a.Raw(0x88, 0x1F);                    // mov [rdi],bl
            a.Raw(0x48, 0xFF, 0xC6);              // inc rsi
            a.Raw(0x48, 0xFF, 0xC7);              // inc rdi
            a.Raw(0x48, 0xFF, 0xC9);              // dec rcx
            a.Jcc(Cc.NE, cLoop);
            a.Bind(cDone);
            a.Ret();
        }
        EmitCase(L.StrUpper, true);
        EmitCase(L.StrLower, false);

        // --- StrFind(rax=hay, rcx=needle) -> rax = byte offset (0-based) or -1, no calls --------
        var fEmpty = new Label();
        var fOuter = new Label();
        var fFound = new Label();
        var fNotFound = new Label();
        a.Bind(L.StrFind);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 48);
        // State lives in the frame because repe cmpsb consumes rsi, rdi and rcx on each try.
        a.StoreRbp(-8, Reg.RAX);              // hay ptr
        a.StoreRbp(-16, Reg.RCX);             // needle ptr
        a.Raw(0x48, 0x8B, 0x10);              // mov rdx,[rax]
        a.StoreRbp(-24, Reg.RDX);             // rdx = hay len
        a.Raw(0x48, 0x8B, 0x09);              // mov rcx,[rcx]
        a.StoreRbp(-32, Reg.RCX);             // rcx = needle len
        a.Test(Reg.RCX, Reg.RCX);
        // An empty needle matches at offset 0, even in an empty haystack.
        a.Jcc(Cc.E, fEmpty);
        a.Xor(Reg.RAX, Reg.RAX);
        a.StoreRbp(-40, Reg.RAX);             // offset = 0
        a.Bind(fOuter);
        a.LoadRbp(Reg.RAX, -40);              // offset
        a.LoadRbp(Reg.RCX, -32);              // needle len
        a.Add(Reg.RAX, Reg.RCX);              // offset + needle len
        a.LoadRbp(Reg.RCX, -24);              // hay len
        a.Cmp(Reg.RAX, Reg.RCX);
        // This is an unsigned compare. For hay "abcab" and needle "ab" the offsets tried are 0 to
        // 3, and the result is 0.
        a.Jcc(Cc.A, fNotFound);               // offset + needle len > hay len
        a.LoadRbp(Reg.RSI, -8);
        a.AddImm(Reg.RSI, 8);
        a.LoadRbp(Reg.RAX, -40);              // offset
        a.Add(Reg.RSI, Reg.RAX);              // rsi = hay data + offset
        a.LoadRbp(Reg.RDI, -16);
        a.AddImm(Reg.RDI, 8);                 // rdi = needle data
        a.LoadRbp(Reg.RCX, -32);              // rcx = needle len
        a.Raw(0xF3, 0xA6);                    // repe cmpsb
        // ZF=1 after repe cmpsb means all needle bytes matched at this offset. Needle length is
        // non-zero here.
        a.Jcc(Cc.E, fFound);
        a.LoadRbp(Reg.RAX, -40);
        a.AddImm(Reg.RAX, 1);
        a.StoreRbp(-40, Reg.RAX);
        a.Jmp(fOuter);
        a.Bind(fFound);
        a.LoadRbp(Reg.RAX, -40);              // offset
        a.Leave();
        a.Ret();
        a.Bind(fEmpty);
        a.Xor(Reg.RAX, Reg.RAX);              // empty needle matches at 0
        a.Leave();
        a.Ret();
        a.Bind(fNotFound);
        a.MovImm(Reg.RAX, -1);
        a.Leave();
        a.Ret();

        // --- StrPart(rax=s, rcx=start, rdx=count) -> rax = new string (calls AllocStr) ---------
        // start and count are clamped to the string's bounds.
        var sGe = new Label();
        var sLe = new Label();
        var sE1 = new Label();
        var sE2 = new Label();
        a.Bind(L.StrPart);
        a.Mov(Reg.RSI, Reg.RAX);
        a.Raw(0x48, 0x8B, 0x1E);              // mov rbx,[rsi] (len)
        a.Test(Reg.RCX, Reg.RCX);
        // A negative start becomes 0.
        a.Jcc(Cc.NS, sGe);
        a.Xor(Reg.RCX, Reg.RCX);
        a.Bind(sGe);
        a.Cmp(Reg.RCX, Reg.RBX);
        // A start past the end becomes len, giving an empty result.
        a.Jcc(Cc.LE, sLe);
        a.Mov(Reg.RCX, Reg.RBX);
        a.Bind(sLe);
        a.Test(Reg.RDX, Reg.RDX);
        a.Jcc(Cc.NS, sE1);
        a.Xor(Reg.RDX, Reg.RDX);
        a.Bind(sE1);
        a.Mov(Reg.RAX, Reg.RBX);
        a.Sub(Reg.RAX, Reg.RCX);              // len - start
        a.Cmp(Reg.RDX, Reg.RAX);
        // The count is capped at len-start. For len 5, start 3, count 9, the count becomes 2.
        a.Jcc(Cc.LE, sE2);
        a.Mov(Reg.RDX, Reg.RAX);
        a.Bind(sE2);
        // AllocStr clobbers rcx. rsi and rdx survive it.
        a.Push(Reg.RCX);                      // stash start across the call
        a.Call(L.AllocStr);                   // rax = new string
        a.Pop(Reg.RCX);                       // restore start
        a.Raw(0x48, 0x8D, 0x78, 0x08);        // lea rdi,[rax+8] (dst data)
        a.Raw(0x48, 0x83, 0xC6, 0x08);        // add rsi,8 (s data)
        a.Add(Reg.RSI, Reg.RCX);              // rsi = s data + start
        a.Mov(Reg.RCX, Reg.RDX);              // rcx = count
        a.Raw(0xF3, 0xA4);                    // rep movsb
        a.Ret();

        // --- StrTrim(rax=s) -> rax = new string with outer spaces/tabs removed ----------------
        var tL1 = new Label();
        var tL1d = new Label();
        var tL2d = new Label();
        var tDone = new Label();
        var tTrim = new Label();
        var tEnd = new Label();
        a.Bind(L.StrTrim);
        // rdi is not touched until the tail jump, and StrPart sets it only after its own AllocStr.
        a.Mov(Reg.RDI, Reg.RAX);              // rdi = s ptr (OK: AllocStr is called last)
        a.Raw(0x48, 0x8B, 0x18);              // mov rbx,[rax] (len)
        a.Xor(Reg.RCX, Reg.RCX);
        a.Bind(tL1);
        a.Cmp(Reg.RCX, Reg.RBX);              // rcx >= len
        a.Jcc(Cc.GE, tDone);
        a.Raw(0x48, 0x0F, 0xB6, 0x54, 0x0F, 0x08);  // movzx rdx,byte [rdi+8+rcx]
        a.Raw(0x80, 0xFA, 0x20);              // cmp dl,' '
        a.Jcc(Cc.E, tL1d);
        a.Raw(0x80, 0xFA, 0x09);              // cmp dl,'\t'
        // At the front only spaces and tabs are trimmed.
        a.Jcc(Cc.NE, tDone);
        a.Bind(tL1d);
        a.Raw(0x48, 0xFF, 0xC1);              // inc rcx
        a.Jmp(tL1);
        a.Bind(tDone);
        a.Bind(tL2d);
        // The back scan stops at the front index, so an all-blank string ends with rbx == rcx and
        // an empty result.
        a.Cmp(Reg.RBX, Reg.RCX);              // rbx <= rcx
        a.Jcc(Cc.LE, tEnd);
        a.Raw(0x48, 0x0F, 0xB6, 0x54, 0x1F, 0x07);  // movzx rdx,byte [rdi+8+rbx-1]
        a.Raw(0x80, 0xFA, 0x20);
        a.Jcc(Cc.E, tTrim);                   // trim trailing ' '
        a.Raw(0x80, 0xFA, 0x09);
        a.Jcc(Cc.E, tTrim);                   // trim trailing '\t'
        // A trailing CR is also trimmed at the back, but not at the front.
        a.Raw(0x80, 0xFA, 0x0D);              // cmp dl,'\r' (CRLF-written files)
        a.Jcc(Cc.NE, tEnd);
        a.Bind(tTrim);
        a.Raw(0x48, 0xFF, 0xCB);              // dec rbx
        a.Jmp(tL2d);
        // tail: out = StrPart(s, rcx=start, rdx=end-start)
        a.Bind(tEnd);
        a.Mov(Reg.RAX, Reg.RDI);
        // The count is end-start and always >= 0. StrPart's clamps leave valid values unchanged.
        a.Mov(Reg.RDX, Reg.RBX);
        a.Sub(Reg.RDX, Reg.RCX);
        // Tail jump: StrPart returns straight to StrTrim's caller.
        a.Jmp(L.StrPart);
    }
}

namespace Lorlevio;

/// <summary>
/// The labels into the part of the program the compiler writes itself (the OS calls plus the
/// small helpers built on top of them). They are all allocated up front, together with the generator.
/// </summary>
public class RuntimeLabels
{
    // the raw OS calls
    public Label OsWrite = new(), OsRead = new(), OsExit = new();
    // output
    public Label PrintInt = new(), PrintStr = new(), PrintBool = new();
    /// <summary>
    /// Say* entries sit beside Print* ones; Output.Loud chooses between the VelberexOutput and Say
    /// forms.
    /// </summary>
    public Label SayInt = new(), SayStr = new(), SayBool = new();
    public Label StrEq = new();
    /// <summary>
    /// A shared failure target that code can jump to, rather than repeating the handler at each
    /// use.
    /// </summary>
    public Label DivZero = new();
    public Label OutOfPaper = new();
    // the helpers that build a fresh string each time
    public Label AllocStr = new();
    public Label IntToStr = new();
    public Label BoolToStr = new();
    public Label StrConcat = new();
    // input
    public Label ReadLine = new();
    public Label ParseInt = new();
    public Label ListenNumber = new();
    // the word tools: searching and slicing
    public Label StrFind = new();
    public Label StrPart = new();
    public Label StrTrim = new(); public Label StrUpper = new(), StrLower = new();
    public Label Pause = new();
    // decimals (the maths lessons)
    public Label FmtDec = new();
    public Label PrintDec = new(), SayDec = new();
    public Label DecToStr = new();
    public Label FixedDec = new();
    public Label ParseDec = new();
    public Label ListenDecimal = new();
    public Label Root = new();
    public Label FloorDec = new(), CeilDec = new(), RoundDec = new();
    public Label PowInt = new();
    public Label PowDec = new();
    /// <summary>
    /// Random, Pick and RandomDec sit alongside this shared random-number label.
    /// </summary>
    public Label Rand64 = new();
    public Label Pick = new();
    public Label RandomDec = new();
    public Label AllocRaw = new();
    public Label ListNew = new();
    public Label ListAdd = new();
    public Label ListGet = new();
    public Label ListSet = new();
    public Label ListRemoveAt = new();
    public Label ListPop = new();
    public Label ListReverse = new();
    public Label ListSort = new();
    public Label ListFind = new();
    // the maximum and the minimum
    public Label ListMinMax = new();
    public Label ListSumInt = new();
    public Label ListSumDec = new();
    /// <summary>
    /// ListOob and StrOob are shared out-of-range targets for list and word indexing.
    /// </summary>
    public Label ListOob = new();
    public Label StrOob = new();
    public Label StrIndex = new();
    // compare for sorting
    public Label CmpInt = new(), CmpDec = new(), CmpStr = new();
    // equality
    public Label EqRaw = new();
    // words and lists: Join glues a list of words together, Split snips a piece of text into a list of words
    public Label Join = new(), Split = new();
    // picking and shuffling a list
    public Label ListChoose = new(), ListShuffle = new();
    // dictionaries
    public Label DictNew = new(), DictFind = new(), DictGet = new(), DictSet = new(), DictRemove = new();
    public Label DictKeys = new(), DictValues = new(), DictGetOr = new(), DictCopy = new();
    public Label ListCopy = new();
    /// <summary>
    /// A separate target, so a Nobody record is kept apart from the other failures.
    /// </summary>
    public Label NullRec = new();
}

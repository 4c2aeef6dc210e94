namespace SharpHook.Data;

/// <summary>
/// Key codes raised by the hook. Only the keys the app maps are listed; anything else is VcUndefined.
/// </summary>
public enum KeyCode
{
    VcUndefined = 0,

    VcA, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM,
    VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,

    Vc0, Vc1, Vc2, Vc3, Vc4, Vc5, Vc6, Vc7, Vc8, Vc9,

    VcF1, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,

    VcSpace, VcEnter, VcEscape, VcBackspace, VcTab, VcPrintScreen,
    VcInsert, VcDelete, VcHome, VcEnd, VcPageUp, VcPageDown,
    VcLeft, VcUp, VcRight, VcDown,

    VcSemicolon, VcEquals, VcComma, VcMinus, VcPeriod, VcSlash, VcBackQuote,
    VcOpenBracket, VcBackslash, VcCloseBracket, VcQuote,

    VcLeftShift, VcRightShift, VcLeftControl, VcRightControl,
    VcLeftAlt, VcRightAlt, VcLeftMeta, VcRightMeta,
}

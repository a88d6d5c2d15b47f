/*
 * Declares two enums: five serial-check results and four SerialWhy reasons.
 */
namespace Lorbenia.Core.Pos;

public enum SerialCheck { Known, Open, Taken, Missing, Invalid }
public enum SerialWhy { None, NoStock, Unnumbered, AllTaken }

/*
 * Declares ScanSource, distinguishing keyboard input from serial input.
 */
namespace Lorbenia.Core.Shell;

public enum ScanSource { Keyboard, Serial }

/*
 * Declares LinkMove with three values: Ignore, Hold and Go.
 */
namespace Lorbenia.Core.Shell;

public enum LinkMove { Ignore, Hold, Go }

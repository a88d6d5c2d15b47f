namespace Lorbenia.Core.Shell;

/// <summary>This computer as the server and the support desk see it.</summary>
public static class Machine
{
    public static string Name => Environment.MachineName;
}

using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// The one-line summary of a count: how many lines, how many differ, and the net
/// worth and loss of the differences.
/// </summary>
public static class SummaryText
{
    public static string Of(IEnumerable<DocLine> lines)
    {
        // Copied once because the lines are counted, netted and checked for differences.
        var list = lines.ToList();
        var (worth, loss) = Counting.Net(list);
        return L.T("stock.take.summary", list.Count, Counting.Differences(list).Count,
            Counting.Plain(worth), Counting.Plain(loss));
    }
}

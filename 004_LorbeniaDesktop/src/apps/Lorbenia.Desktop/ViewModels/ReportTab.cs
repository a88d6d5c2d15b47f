namespace Lorbenia.Desktop.ViewModels;

/// <summary>One tab of the reports screen and whether it is available.</summary>
public sealed record ReportTab(string Id, string Label, bool On);

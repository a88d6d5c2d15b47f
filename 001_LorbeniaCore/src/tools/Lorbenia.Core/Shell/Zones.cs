namespace Lorbenia.Core.Shell;

/// <summary>
/// Store-local calendar time.
/// </summary>
public static class Zones {
    public static TimeZoneInfo Resolve(string? id) {
        try {
            // A null or empty id uses this machine's zone. An unknown id throws and is caught
            // below.
            return id?.Length > 0
                ? TimeZoneInfo.FindSystemTimeZoneById(id)
                : TimeZoneInfo.Local;
        } catch (Exception ex) when (ex is TimeZoneNotFoundException
                                     or InvalidTimeZoneException) {
            // A typo must not brick the tab; this machine's zone stands in.
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// The store's wall clock at the moment given in UTC.
    /// </summary>
    public static DateTime Now(string? id, DateTime utc) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc),
            Resolve(id));
}

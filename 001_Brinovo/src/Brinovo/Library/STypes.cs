
/*
 * Declares the chart kinds Donut and Bar, and an internal four-value toolbar alignment.
 */
namespace Common;

public enum TornevioChartType
{
    Donut = 0, Bar = 1
}

internal enum TornevioToolbarAlign
{
    Start = 1, End = 2, StartDetail = 3, EndDetail = 4
}

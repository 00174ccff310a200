/*
 * Stand-in for FastReport's data source, part of the FastReport stand-in (see Report.cs): the rows
 * of one registered table or list, each as column name to value. A band bound to a source that is
 * not Enabled prints nothing.
 */
namespace FastReport.Data;

public class DataSourceBase
{
    internal DataSourceBase(List<Dictionary<string, object?>> rows) => Rows = rows;

    public bool Enabled { get; set; } = true;

    internal List<Dictionary<string, object?>> Rows { get; }
}

/*
 * Stand-in for FastReport's table objects, part of the FastReport stand-in (see Report.cs): a named
 * table of rows of named cells. Export prints each row on one line with the cells of the visible
 * columns only, moved right by Left.
 */
namespace FastReport.Table;

public class TableObject
{
    public string Name { get; internal set; } = "";

    public float Left { get; set; }

    public List<TableColumn> Columns { get; } = new();

    internal List<List<TableCell>> Rows { get; } = new();
}

public class TableColumn
{
    public bool Visible { get; set; } = true;
}

public class TableCell
{
    public string Name { get; internal set; } = "";

    public string Text { get; set; } = "";
}

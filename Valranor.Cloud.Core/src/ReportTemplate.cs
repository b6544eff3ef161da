/// <summary>
/// What a view query is built from: the select text (Title), the default order (Description), the
/// extra where and group texts, the key columns, and the rows of the view's schema.
/// </summary>
internal class ReportTemplate
{
    public string Title { get; set; }

    public string Description { get; set; }

    public string Notes { get; set; }

    public string Status { get; set; }

    public string Owner { get; set; }

    public string CreatedBy { get; set; }

    public string Category { get; set; }

    public string[][] Rows { get; set; }

    /// <summary>
    /// Set when the select text is complete and is not expanded again.
    /// </summary>
    public bool IsEnabled { get; set; }
}

namespace Oblatix.ManicTime.Shared.DataExport;

/// <summary>The kind of file a table is exported to: an Excel workbook (.xlsx), CSV, or tab-separated plain text.</summary>
public enum ExportType
{
    Csv,
    Excel,
    ExcelXml,
    Text
}

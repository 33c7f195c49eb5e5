// Stands in for Syncfusion.SfGridConverter.WPF and Syncfusion.XlsIO (paid): the grid's rows exported to an xlsx workbook, written by ClosedXML.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using ClosedXML.Excel;
using Syncfusion.XlsIO;

namespace Syncfusion.UI.Xaml.Grid.Converter
{
    public class ExcelExportingOptions
    {
        public ExcelVersion ExcelVersion { get; set; }
    }

    public static class GridExcelExportExtensions
    {
        /// <summary>One sheet: the grid's column headers, then one row per item of the view.</summary>
        public static ExcelEngine ExportToExcel(this SfDataGrid grid, ICollectionView view, ExcelExportingOptions options)
        {
            // The options are not read here. A binding path with dots matches no property, so its
            // cells stay empty.
            var book = new XLWorkbook();
            var sheet = book.Worksheets.Add("Sheet1");
            var columns = grid.Columns.OfType<DataGridBoundColumn>().ToList();
            for (int c = 0; c < columns.Count; c++)
            {
                sheet.Cell(1, c + 1).Value = columns[c].Header?.ToString();
            }
            int row = 2;
            foreach (object item in view)
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    string path = (columns[c].Binding as Binding)?.Path?.Path;
                    object value = path == null ? null : item.GetType().GetProperty(path)?.GetValue(item);
                    sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(value);
                }
                row++;
            }
            var engine = new ExcelEngine();
            engine.Excel.Workbooks.Add(new Workbook(book));
            return engine;
        }
    }
}

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion
    {
        Excel2013
    }

    public class ExcelEngine
    {
        public ExcelApplication Excel { get; } = new ExcelApplication();
    }

    public class ExcelApplication
    {
        public List<IWorkbook> Workbooks { get; } = new List<IWorkbook>();
    }

    public interface IWorkbook
    {
        void SaveAs(string fileName);
    }

    internal class Workbook : IWorkbook
    {
        private readonly XLWorkbook book;

        public Workbook(XLWorkbook book) { this.book = book; }

        public void SaveAs(string fileName) => book.SaveAs(fileName);
    }
}

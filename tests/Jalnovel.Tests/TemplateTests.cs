/*
 * Opens spreadsheets copied beside the test assembly, reads the first sheet with the
 * ProcessSpreadsheet settings, and checks its column names and rows.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ExcelDataReader;
using Xunit;

namespace Jalnovel.Tests
{
    /// <summary>
    /// Spreadsheets read with the calls WriteTagsViewModel.ProcessSpreadsheet makes.
    /// </summary>
    public class TemplateTests
    {
        private static DataTable ReadAsProcessSpreadsheetDoes(string path)
        {
            // The path is resolved against the application base directory, so the files must be
            // copied to the test output folder.
            using (var stream = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path), FileMode.Open))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                // UseHeaderRow turns the first row into column names. FilterRow drops any row
                // whose height is zero before it reaches the table.
                return reader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                    {
                        UseHeaderRow = true,
                        FilterRow = (rowReader) => rowReader.RowHeight > 0
                    }
                }).Tables[0];
            }
        }

        [Fact]
        public void TheShippedTemplateHoldsTheColumnsAndNoTools()
        {
            var table = ReadAsProcessSpreadsheetDoes("Templates/TooltagProgrammingTemplate.xls");

            Assert.Equal(
                new[] { "Tool ID", "Tool Description", "Tool Manufacturer", "Tool Model", "Vibration Level m/s²", "Sound Pressure dB(A)", "Weight (g)", "Vibration Correction Factor" },
                table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Only the header row is filled in, so no data rows come back.
            Assert.Equal(0, table.Rows.Count);
        }

        [Fact]
        public void AFilledInTemplateGivesItsToolsWithoutTheEmptyRowsBelowThem()
        {
            var table = ReadAsProcessSpreadsheetDoes("Data/Tools.xls");

            // Three rows survive the filter, one for each tool in the sheet.
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal("Hammer Drill", table.Rows[0]["Tool Description"]);
            // The cell comes back as a boxed double, so it equals 7.5 and not the text "7.5".
            Assert.Equal(7.5, table.Rows[0]["Vibration Level m/s²"]);
            // A blank cell in a kept row reads as DBNull, and the row still counts toward the
            // three.
            Assert.True(table.Rows[1].IsNull("Tool ID"));
            Assert.True(table.Rows[2].IsNull("Weight (g)"));
        }
    }
}

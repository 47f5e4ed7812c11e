// Replacement for the ExcelDataReader.DataSet package, which no registry serves: only the members
// the Tool Tag Manager uses. The reading is ExcelDataReader's.
using System;
using System.Data;
using System.Linq;

namespace ExcelDataReader
{
    /// <summary>
    /// How AsDataSet builds its tables.
    /// </summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>
        /// Gives each sheet's table configuration, asked with the reader on that sheet.
        /// </summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    /// <summary>
    /// How one sheet becomes a table.
    /// </summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// Takes the column names from the sheet's first row.
        /// </summary>
        public bool UseHeaderRow { get; set; }

        /// <summary>
        /// Keeps a data row only when this returns true for the reader on that row.
        /// </summary>
        public Func<IExcelDataReader, bool> FilterRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Reads every sheet into a table of its own, in sheet order.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration)
        {
            var dataSet = new DataSet();
            self.Reset();
            do
            {
                var tableConfiguration = configuration?.ConfigureDataTable?.Invoke(self) ?? new ExcelDataTableConfiguration();
                var table = new DataTable(self.Name);
                for (var i = 0; i < self.FieldCount; i++)
                {
                    table.Columns.Add("Column" + i, typeof(object));
                }

                var first = true;
                while (self.Read())
                {
                    if (first && tableConfiguration.UseHeaderRow)
                    {
                        for (var i = 0; i < self.FieldCount; i++)
                        {
                            var name = Convert.ToString(self.GetValue(i));
                            if (!string.IsNullOrEmpty(name) && !table.Columns.Contains(name))
                            {
                                table.Columns[i].ColumnName = name;
                            }
                        }
                    }
                    else if (tableConfiguration.FilterRow == null || tableConfiguration.FilterRow(self))
                    {
                        var values = new object[self.FieldCount];
                        for (var i = 0; i < values.Length; i++)
                        {
                            values[i] = self.GetValue(i);
                        }

                        table.Rows.Add(values);
                    }

                    first = false;
                }

                // Rows at the end of the sheet that hold no value, such as formatted empty rows, are
                // dropped; empty rows between others stay.
                while (table.Rows.Count > 0 && table.Rows[table.Rows.Count - 1].ItemArray.All(Convert.IsDBNull))
                {
                    table.Rows.RemoveAt(table.Rows.Count - 1);
                }

                dataSet.Tables.Add(table);
            }
            while (self.NextResult());

            return dataSet;
        }
    }
}

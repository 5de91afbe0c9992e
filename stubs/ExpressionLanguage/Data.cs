// Stand-in for the expression language's values: files, arrays and data sets, and the
// replacement of {{name}} in text.
using SELVANO.VelveTo.WebServicesExtensions;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SELVANO.VelveTo.ExpressionLanguage
{
    public class DataFile
    {
        private byte[] data;
        public DataFile(byte[] data) { this.data = data; }
        public int size() { return data == null ? 0 : data.Length; }
        public byte[] getData() { return data; }
    }

    public class DataArray
    {
        private object[] items;
        public DataArray(object[] items) { this.items = items; }
        public int count() { return items.Length; }
        public object getItem(int index) { return items[index]; }
    }

    public class DataSet
    {
        private string[] columnNames;
        private List<object[]> rows = new List<object[]>();
        public DataSet(string[] columnNames) { this.columnNames = columnNames; }
        public void addRow(object[] row) { rows.Add(row); }
        public int rowsCount() { return rows.Count; }
        public int columnsCount() { return columnNames.Length; }
        public object getCell(int column, int row) { return rows[row][column]; }
        public int getColumnNumber(string name) { return Array.IndexOf(columnNames, name); }
        public string getColumnName(int column) { return columnNames[column]; }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Each {{name}} whose name is a variable becomes its value as text.
        /// </summary>
        public static string makeVariableReplacements(this string text, IDictionary<string, object> variables, string dateFormat)
        {
            return Regex.Replace(text, "\\{\\{(.*?)\\}\\}", m => variables != null && variables.ContainsKey(m.Groups[1].Value.Trim()) ? QPRWSECommonFunctions.presentObjectAsString(variables[m.Groups[1].Value.Trim()], dateFormat) : m.Value);
        }
    }
}

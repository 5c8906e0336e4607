// Stand-in for MrovLib (the ConsoleTables port it ships): a plain text table with padded columns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ConsoleTables {
    public class ConsoleTable {
        public List<object> Columns { get; } = new List<object>();
        /// <summary>The live rows, rendered in this order.</summary>
        public List<object[]> Rows { get; } = new List<object[]>();

        public ConsoleTable(params string[] columns) {
            Columns.AddRange(columns);
        }

        public ConsoleTable AddRow(params object[] values) {
            if (values == null) throw new ArgumentNullException(nameof(values));
            if (values.Length != Columns.Count)
                throw new Exception($"The number of columns in the row ({values.Length}) does not match the values ({Columns.Count}).");
            Rows.Add(values);
            return this;
        }

        /// <summary>
        /// Left-aligned columns padded to their widest cell. header prints the column names,
        /// divider a dash line under them, separator puts " | " between columns (else one space).
        /// </summary>
        public string ToStringCustomDecoration(bool header = false, bool divider = false, bool separator = false) {
            int n = Columns.Count;
            var widths = new int[n];
            for (int c = 0; c < n; c++) {
                if (header) widths[c] = Text(Columns[c]).Length;
                foreach (var row in Rows)
                    if (c < row.Length) widths[c] = Math.Max(widths[c], Text(row[c]).Length);
            }
            string gap = separator ? " | " : " ";
            var sb = new StringBuilder();
            if (header) {
                sb.AppendLine(Line(Columns.ToArray(), widths, gap));
                if (divider) sb.AppendLine(new string('-', widths.Sum() + gap.Length * Math.Max(0, n - 1)));
            }
            foreach (var row in Rows) sb.AppendLine(Line(row, widths, gap));
            return sb.ToString();
        }

        private static string Line(object[] cells, int[] widths, string gap) {
            var parts = new string[widths.Length];
            for (int c = 0; c < widths.Length; c++)
                parts[c] = (c < cells.Length ? Text(cells[c]) : "").PadRight(widths[c]);
            return string.Join(gap, parts).TrimEnd();
        }

        private static string Text(object cell) => cell?.ToString() ?? "";
    }
}

/*
 * Holds the fields every import row shares (row number, raw text, external code, warnings and
 * errors) and formats them into a semicolon-separated log line.
 */
using System.Collections.Generic;

namespace MELVANOR.Common.Import
{
    public class BaseImportDto
    {
        #region Методы

        public string BuldLogString(string message)
        {
            // For example, row 5, code A1, message "bad sum" and raw text x give "5;A1;bad sum;x".
            // Semicolons inside the fields are not escaped.
            return RowNumber + ";" + ExternalCode + ";" + message + ";" + ImportString;
        }

        #endregion

        #region Свойства

        public int RowNumber { get; set; }

        public string ImportString { get; set; } = "";

        public string ExternalCode { get; set; } = "";

        public List<string> Warnings { get; set; } = new List<string>();

        public List<string> Errors { get; set; } = new List<string>();

        #endregion
    }
}

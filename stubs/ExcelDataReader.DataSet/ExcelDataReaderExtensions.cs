/*
 * Stand-in for the ExcelDataReader.DataSet package, which is not served here: only the AsDataSet()
 * that DistintaBaseImporter calls. Each sheet becomes one DataTable named after it, and every row,
 * the first included, is kept as data.
 */
using System.Data;

namespace ExcelDataReader;

public static class ExcelDataReaderExtensions
{
    /// <summary>Reads every sheet from the reader's current one onwards into a DataSet.</summary>
    public static DataSet AsDataSet(this IExcelDataReader reader)
    {
        var dataSet = new DataSet();
        do
        {
            var tabella = dataSet.Tables.Add(reader.Name);
            while (reader.Read())
            {
                while (tabella.Columns.Count < reader.FieldCount) tabella.Columns.Add();
                var valori = new object[reader.FieldCount];
                for (var i = 0; i < valori.Length; i++) valori[i] = reader.GetValue(i) ?? DBNull.Value;
                tabella.Rows.Add(valori);
            }
        } while (reader.NextResult());
        return dataSet;
    }
}

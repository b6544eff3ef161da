using System.IO;
using MiniExcelLibs;

namespace Valranor.Cloud.IO
{
    /// <summary>
    /// Turns CSV text into an Excel workbook and back (the first sheet).
    /// </summary>
    internal static class ConvertSheet
    {
        public static byte[] ConvertToExcelData(byte[] csv)
        {
            using (var source = new MemoryStream(csv))
            using (var target = new MemoryStream())
            {
                MiniExcel.ConvertCsvToXlsx(source, target);
                return target.ToArray();
            }
        }

        public static byte[] ConvertToCsvData(byte[] xlsx)
        {
            using (var source = new MemoryStream(xlsx))
            using (var target = new MemoryStream())
            {
                MiniExcel.ConvertXlsxToCsv(source, target);
                return target.ToArray();
            }
        }
    }
}

/*
 * Exports test records to Excel workbooks through EPPlus. ExportToTestFile writes one table sheet
 * into the given file, replacing an earlier sheet of the same name but keeping other sheets.
 * ExportToServiceFile builds a new file from an embedded template, with one filled-in copy of the
 * template sheet per record. Both show any caught error in a message box and return false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace DeviceTesterTool.Helpers
{
  public class ExcelUtils
  {
    public static bool ExportToTestFile(IList<TestRecord> records, string fileName)
    {
      try
      {
        // Opens the file if it exists, otherwise starts a new package saved to that path.
        using (ExcelPackage excel = new ExcelPackage(new FileInfo(fileName)))
        {
          if (excel.Workbook.Worksheets["Test naprav"] != null)
          {
            excel.Workbook.Worksheets.Delete("Test naprav");
          }

          ExcelWorksheet ws = excel.Workbook.Worksheets.Add("Test naprav");
          ws.TabColor = Color.Blue;
          ws.DefaultRowHeight = 12;
          ws.HeaderFooter.FirstFooter.LeftAlignedText = string.Format("Generated: {0}", DateTime.Now.ToString());
          ws.Row(1).Height = 20;
          ws.Row(2).Height = 18;
          ws.Cells[1, 1].Value = "Model";
          ws.Cells[1, 2].Value = "Device type";
          ws.Cells[1, 3].Value = "Box";
          ws.Cells[1, 4].Value = "Firmware";
          ws.Cells[1, 5].Value = "Imei";
          ws.Cells[1, 6].Value = "Serijska st.";
          ws.Cells[1, 7].Value = "Datum testa";
          ws.Cells[1, 8].Value = "Testiral";
          ws.Cells[1, 9].Value = "Vrsta servisa";
          ws.Cells[1, 10].Value = "Komentar";
          ws.Cells[1, 11].Value = "Etiketa";
          ws.Cells[1, 12].Value = "PHW";

          // Row 1 holds headers, so data starts at row 2.
          int row = 2;

          foreach (TestRecord rec in records)
          {
            ws.Cells[row, 1].Value = rec.Model;
            ws.Cells[row, 2].Value = rec.Type;
            // Joins production name and network; ProductionName "A" with Network "B" gives "A
            // (B)".
            ws.Cells[row, 3].Value = rec.ProductionName + " (" + rec.Network + ")";
            ws.Cells[row, 4].Value = rec.Fw;
            ws.Cells[row, 5].Value = rec.IMEI;
            ws.Cells[row, 6].Value = rec.SerialNo;
            // TimeStamp is stored as ticks, shown in the current culture's date and time format.
            ws.Cells[row, 7].Value = new DateTime(rec.TimeStamp).ToString();
            ws.Cells[row, 8].Value = rec.User;
            ws.Cells[row, 9].Value = rec.ServiceTypeDescription;
            ws.Cells[row, 10].Value = rec.Comments;
            ws.Cells[row, 11].Value = rec.LabelPrint.ToString().ToLower();
            ws.Cells[row, 12].Value = rec.Phw;
            row += 1;
          }
          excel.Save();
        }
      }
      catch (IOException e)
      {
        MessageBox.Show(e.Message);
        return false;
      }

      return true;
    }

    public static bool ExportToServiceFile(IList<TestRecord> serviceRecords, string fileName)
    {
      try
      {
        var currentAssembly = Assembly.GetExecutingAssembly();
        var resName = "DeviceTesterTool.ExtFiles.service_report_template.xltx";

        var fi = new FileInfo(fileName);

        using (Stream template = currentAssembly.GetManifestResourceStream(resName))
        {
          // Create overwrites any existing file at that path.
          using (FileStream fs = fi.Create())
          {
            using (ExcelPackage excel = new ExcelPackage(fs, template))
            {
              for (int i = 0; i < serviceRecords.Count; i++)
              {
                var rec = serviceRecords[i];
                // Sheet names combine Id and ProductionName, so each record needs a distinct pair.
                AddSheetWithTemplate(excel, rec, string.Format("{0} - {1}", rec.Id, rec.ProductionName));
              }
              // Removes the worksheet at index 1, the template sheet the copies were made from,
              // leaving only per-record sheets.
              excel.Workbook.Worksheets.Delete(excel.Workbook.Worksheets[1]);
              excel.Save();
            }
          }
        }
      }
      catch (Exception e)
      {
        MessageBox.Show(e.Message);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Fills the worksheet at index 1 with the record's values and adds a copy under sheetName, so
    /// each copy keeps the values written just before it.
    /// </summary>
    private static void AddSheetWithTemplate(ExcelPackage excel, TestRecord rec, string sheetName)
    {
      ExcelWorksheet ws = excel.Workbook.Worksheets[1];

      ws.Cells["B5"].Value = rec.ProductionName;
      ws.Cells["B9"].Value = rec.Comments;
      ws.Cells["F5"].Value = rec.SerialNo;
      ws.Cells["F6"].Value = rec.IMEI;
      ws.Cells["F7"].Value = "Datum: " + new DateTime(rec.TimeStamp).ToString("dd.MM.yyyy");
      // Margins are given in centimetres and divided by 2.54 to get inches; 0.5 cm is about 0.197
      // in.
      ws.PrinterSettings.TopMargin = 0.5M / 2.54M;
      ws.PrinterSettings.BottomMargin = 0.5M / 2.54M;
      ws.PrinterSettings.RightMargin = 0.5M / 2.54M;
      ws.PrinterSettings.LeftMargin = 1M / 2.54M;
      excel.Workbook.Worksheets.Add(sheetName, ws);
    }
  }
}

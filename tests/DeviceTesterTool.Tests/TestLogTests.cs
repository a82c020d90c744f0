/*
 * These tests check that DBhelper stores test and service records and returns them through its
 * queries, that ExcelUtils writes the test and service workbooks, and that Device reads a service
 * record from JSON. The static constructor points XDG_DATA_HOME at a fresh temp folder before any
 * DBhelper is built, so the log lands there. The assembly attribute runs tests one at a time, so
 * they never share that log concurrently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceTesterTool.Data;
using DeviceTesterTool.Helpers;
using Newtonsoft.Json;
using OfficeOpenXml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceTesterTool.Tests
{
    public class TestLogTests
    {
        /// <summary>
        /// Mono takes LocalApplicationData, where DBhelper keeps the log, from XDG_DATA_HOME.
        /// </summary>
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dtt-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        static TestLogTests()
        {
            // Static field initializers run before this body, so Folder already exists when the
            // variable is set.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        [Fact]
        public void RecordsComeBackFromEachQuery()
        {
            var db = new DBhelper();
            // Clearing first makes the count of three below independent of anything already
            // stored.
            db.Clear();
            var day = new DateTime(2026, 3, 10, 8, 0, 0);
            db.CreateRecord("GSW2", "2.4.7", "111", "", day.Ticks, "ana", "Test", "", true);
            // Only this record uses the service overload, which is why the service query returns a
            // single row.
            db.CreateRecord("ZEUS4", "ZEUS4 LTE", "3.0", "LTE", "222", "1010", day.AddHours(2).Ticks, "bor",
                new ServiceChoice { Choice = "Servis", Value = 4 }, "fixed", "Box A", true, true, "PCB 3.2");
            db.CreateRecord("GSW2", "2.4.7", "333", "1007", day.AddDays(1).Ticks, "ana", "Test", "", false);

            Assert.Equal(3, db.GetAllRecords().Count());
            // The record at exactly day plus two hours comes back, so the end of the timespan is
            // inclusive.
            Assert.Equal(new[] { "111", "222" }, db.GetRecordsByTimespan(day, day.AddHours(2)).Select(r => r.IMEI));
            // 09:00 on the next day still finds the 08:00 record, so this query matches by
            // calendar day, not by time.
            Assert.Equal(new[] { "333" }, db.GetRecordsByDate(day.AddDays(1).AddHours(9)).Select(r => r.IMEI));
            var service = Assert.Single(db.GetServiceRecordsByTimespan(day, day.AddDays(2)));
            Assert.Equal(("Servis", "Box A", "PCB 3.2"), (service.ServiceTypeDescription, service.ProductionName, service.Phw));
            // 1010 is the largest serial, while 1007 belongs to the newest record by timestamp, so
            // the two queries differ.
            Assert.Equal(1010, db.GetHighestSerialNumber());
            Assert.Equal(1007, db.GetLatestSerialNumber());
            db.Clear();
            Assert.Empty(db.GetAllRecords());
        }

        [Fact]
        public void ExportsWriteTestRowsAndOneServiceSheetPerRecord()
        {
            var day = new DateTime(2026, 3, 10, 8, 0, 0);
            var records = new List<TestRecord>
            {
                new TestRecord { Id = 1, Model = "GSW2", IMEI = "111", SerialNo = "1005", ProductionName = "Box A", Network = "LTE", TimeStamp = day.Ticks, LabelPrint = true },
                new TestRecord { Id = 2, Model = "ZEUS4", IMEI = "222", SerialNo = "1010", ProductionName = "Box B", TimeStamp = day.Ticks + 1, Comments = "fixed" }
            };
            var testFile = Path.Combine(Folder, "tests.xlsx");
            var serviceFile = Path.Combine(Folder, "service.xlsx");

            Assert.True(ExcelUtils.ExportToTestFile(records, testFile));
            Assert.True(ExcelUtils.ExportToServiceFile(records, serviceFile));

            using (var tests = new ExcelPackage(new FileInfo(testFile)))
            {
                var sheet = tests.Workbook.Worksheets["Test naprav"];
                // Row 1 is the header, rows 2 and 3 hold the records, and row 4 is empty.
                Assert.Equal(new object[] { "Model", "GSW2", "ZEUS4", null }, Enumerable.Range(1, 4).Select(row => sheet.Cells[row, 1].Value));
                // Column 3 joins production name and network, and column 11 stores LabelPrint as
                // text.
                Assert.Equal(("Box A (LTE)", "true", "false"), (sheet.Cells[2, 3].Value, sheet.Cells[2, 11].Value, sheet.Cells[3, 11].Value));
            }
            using (var service = new ExcelPackage(new FileInfo(serviceFile)))
            {
                // Each service sheet is named from the record's Id and ProductionName.
                Assert.Equal(new[] { "1 - Box A", "2 - Box B" }, service.Workbook.Worksheets.Select(sheet => sheet.Name));
                var cells = service.Workbook.Worksheets["2 - Box B"].Cells;
                Assert.Equal(new object[] { "Box B", "fixed", "1010", "222", "Datum: 10.03.2026" },
                    new[] { "B5", "B9", "F5", "F6", "F7" }.Select(cell => cells[cell].Value));
            }
            // Exporting onto an existing workbook path still succeeds.
            Assert.True(ExcelUtils.ExportToTestFile(records, serviceFile));
        }

        [Fact]
        public void ServiceRecordDeserializesIntoDevice()
        {
            var device = JsonConvert.DeserializeObject<Device>(
                "{\"id\":7,\"imei\":\"111\",\"hw_serial_no\":\"1005\",\"psw_fw\":\"2.4.7\",\"type\":2,\"module_type\":\"LTE\",\"ip\":67,\"production_name\":\"Box A\"}");

            Assert.Equal(("1005", "2.4.7", 67, "Box A"), (device.SerialNo, device.Firmware, device.Ip, device.ProductName));
            // Type 2 maps to ZEUS4, and Module joins that name, "modul" and module_type.
            Assert.Equal(("ZEUS4 modul LTE", "ZEUS4"), (device.Module, device.TypeName));
            device.Type = 9;
            // An unmapped type falls back to "Unknown" in both properties.
            Assert.Equal(("Unknown LTE", "Unknown"), (device.Module, device.TypeName));
        }
    }
}

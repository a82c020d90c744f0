/*
 * Keeps a local SQLite log of device test records in the user's local application data folder and
 * queries it. Writes go through InsertOrReplace, and time filters compare the stored TimeStamp
 * with DateTime.Ticks, so callers must store ticks. Most queries load matching rows into lists;
 * GetRecordsByDate and the serial-number helpers load the whole table and filter in memory.
 * TestRecord defines the table's columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;

namespace DeviceTesterTool.Helpers
{
  public class DBhelper
  {
    private readonly SQLiteConnection _db;
    public DBhelper()
    {
      // Resolves to LocalApplicationData\DeviceTesterTool\testLog.db3; the directory is created
      // first because the connection needs its folder to exist.
      string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeviceTesterTool", "testLog.db3");
      Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
      _db = new SQLiteConnection(dbPath, false);
      // Creates the table if absent, so a new install starts with an empty log.
      _db.CreateTable<TestRecord>();
    }

    /// <summary>
    /// Shorter overload: Type, Network, ProductionName and Phw stay null, LabelPrint false and
    /// ServiceType 0, so these records never match GetServiceRecordsByTimespan.
    /// </summary>
    public void CreateRecord(string model, string fw, string imei, 
      string sn, long time, string userName, string serviceTypeDescription, string comments, bool modulLabel)
    {
      // TimeStamp is unique, so with SQLite's INSERT OR REPLACE a record with an existing
      // TimeStamp replaces that row.
      _db.InsertOrReplace(new TestRecord{
        Model = model, Fw = fw, 
        User = userName, 
        IMEI = imei, 
        SerialNo = sn, 
        TimeStamp = time,
        ServiceTypeDescription = serviceTypeDescription,
        Comments = comments,
        ModulPrint = modulLabel
      });
    }

    public void CreateRecord(string model, string type, string fw, string network, string imei,
      string sn, long time, string userName, ServiceChoice servChoice, string comments, string hwProductionName, 
      bool labelPrint, bool modulLabel, string phw)
    {
      _db.InsertOrReplace(new TestRecord
      {
        Model = model,
        Type = type, 
        Fw = fw,
        Network = network,
        User = userName,
        IMEI = imei,
        SerialNo = sn,
        TimeStamp = time,
        ServiceTypeDescription = servChoice.Choice,
        ServiceType = servChoice.Value,
        Comments = comments,
        ProductionName = hwProductionName,
        LabelPrint = labelPrint,
        ModulPrint = modulLabel,
        Phw = phw
      });
    }

    /// <summary>
    /// Deletes every record by dropping and recreating the table.
    /// </summary>
    public void Clear()
    {
      _db.DropTable<TestRecord>();
      _db.CreateTable<TestRecord>();
    }

    public IEnumerable<TestRecord> GetAllRecords()
    {
      return _db.Table<TestRecord>().Select(i => i).ToList();
    }

    public IEnumerable<TestRecord> GetRecordsByTimespan(DateTime start, DateTime end)
    {
      long startL = start.Ticks;
      long endL = end.Ticks;
      // Both ends are inclusive.
      return _db.Table<TestRecord>().Where(x => x.TimeStamp >= startL && x.TimeStamp <= endL).ToList();
    }

    public IEnumerable<TestRecord> GetServiceRecordsByTimespan(DateTime start, DateTime end)
    {
      long startL = start.Ticks;
      long endL = end.Ticks;
      // Same inclusive window, restricted to rows whose ServiceType is 4.
      return _db.Table<TestRecord>().Where(x => (x.ServiceType.Equals(4) && (x.TimeStamp >= startL && x.TimeStamp <= endL))).ToList();
    }

    /// <summary>
    /// Returns the serial of the most recent record that has one, or 0; for rows (t=10, "120") and
    /// (t=20, "115") it returns 115, and a non-numeric serial parses to 0.
    /// </summary>
    public long GetLatestSerialNumber()
    {
      var rows = GetAllRecords();
      if (rows != null && rows.Count() > 0)
      {
        var filtered = rows.Where(x => x.SerialNo != null);
        if (!filtered.Any())
          return 0;
        var maxTimeStamp = filtered.Select(x => x.TimeStamp).Max();

        long sn;
        // On a TimeStamp tie the first matching row in load order wins.
        long.TryParse(filtered.FirstOrDefault(x => x.TimeStamp == maxTimeStamp).SerialNo, out sn);
        return sn;
      }

      return 0;
    }

    /// <summary>
    /// Unlike GetLatestSerialNumber, ignores time: for the same rows (t=10, "120") and (t=20,
    /// "115") it returns 120.
    /// </summary>
    public long GetHighestSerialNumber()
    {
      var rows = GetAllRecords();
      if (rows != null && rows.Count() > 0)
      {
        // A stored serial that is not a whole number counts as 0.
        var snRows = rows.Where(x => x.SerialNo != null).Select(y => { long sn; long.TryParse(y.SerialNo, out sn); return sn; });
        return snRows.Any() ? snRows.Max() : 0;
      }

      return 0;
    }

    public IEnumerable<TestRecord> GetRecordsByDate(DateTime date)
    {
      var selected = date.Date;
      // Matches by calendar day of the stored ticks, ignoring time of day.
      return GetAllRecords().Where(x => selected.Equals(new DateTime(x.TimeStamp).Date)).ToList();
    }
  }

  public class TestRecord
  {
    /// <summary>
    /// Nullable so a new record with no Id lets SQLite assign one.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public int? Id { get; set; }

    public string Model { get; set; }

    public string Type { get; set; }

    public string Fw { get; set; }

    public string User { get; set; }

    public string IMEI { get; set; }

    public string SerialNo { get; set; }

    /// <summary>
    /// Ticks of the test time; unique, which makes it the replacement key for InsertOrReplace.
    /// </summary>
    [Unique]
    public long TimeStamp { get; set; }
    public string ServiceTypeDescription { get; set; }

    public int ServiceType { get; set; }

    public string Comments { get; set; }

    public string ProductionName { get; set; }

    public string Network { get; set; }

    public bool LabelPrint { get; set; }

    public bool ModulPrint { get; set; }

    public string Phw { get; set; }

  }
}

namespace DeviceTesterTool
{
    /// <summary>
    /// The kind of a test log record; Value 4 is a service.
    /// </summary>
    public class ServiceChoice
    {
        public string Choice { get; set; }
        public int Value { get; set; }
    }
}

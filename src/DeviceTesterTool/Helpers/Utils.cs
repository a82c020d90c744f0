/*
 * Turns the production service's device type numbers into display names; module names add "
 * modul".
 */
namespace DeviceTesterTool.Helpers
{
    public static class Utils
    {
        /// <summary>
        /// The production service numbers device types 1 GSW2, 2 ZEUS4, 3 SOLO KP.
        /// </summary>
        public static string GetDeviceTypeName(int type)
        {
            switch (type)
            {
                case 1: return "GSW2";
                case 2: return "ZEUS4";
                case 3: return "SOLO KP";
                default: return "Unknown";
            }
        }

        public static string GetModuleName(int type)
        {
            var name = GetDeviceTypeName(type);
            // Only numbers 1 to 3 get the suffix: 2 gives "ZEUS4 modul", while 7 gives plain
            // "Unknown".
            return name == "Unknown" ? name : name + " modul";
        }
    }
}

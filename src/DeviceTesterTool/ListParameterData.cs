/*
 * Holds a single parameter name, set at construction and writable afterwards.
 */
namespace DeviceTesterTool
{
    public class ListParameterData
    {
        public string Name{ set; get;}
        public ListParameterData(string name)
        {
            Name = name;
        }

    }
}

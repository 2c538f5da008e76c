/*
 * One property update for a module, addressed by domain and address, with every field a string.
 */
namespace GenericDriver
{
    public class DriverPropertyChangedData
    {
        public string Domain { get; set; }
        public string Address { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
    }
}

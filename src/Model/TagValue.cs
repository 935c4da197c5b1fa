/*
 * One tag entry made of three strings: the tag, its value and notes.
 */
namespace SyncAzureCloud.Model
{
    public class TagValue
    {
        public string Tag { get; set; }
        public string Value { get; set; }
        public string Notes { get; set; }
    }
}

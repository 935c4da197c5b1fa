/*
 * Data holder pairing an object id, a module name and a content string.
 */
namespace SyncAzureCloud.Model
{
    public class LogPullerModel
    {
        public int ElementObjID { get; set; }
        public string ModuleName { get; set; }
        public string BinContent { get; set; }
    }
}

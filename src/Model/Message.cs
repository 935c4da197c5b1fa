/*
 * Base message type whose only data is a Mode; both SyncConfiguration and SyncParameters inherit
 * it.
 */
namespace SyncAzureCloud.Model
{
    public class Message
    {
        public enum Mode
        {
            GET_PARAMETERS,
            GET_PARAMETERS_RESULT,
            GET_PARAMETERS_LOGPULLER,
            SET_EXECUTION_TIME
        }

        public Mode MessageType { get; set; }
    }
}

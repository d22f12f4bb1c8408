/*
 * Defines five named states, with init as the default zero value.
 */
namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    public enum EventStatus
    {
        init,
        inprocess,
        completed,
        aborted,
        canceled
    }
}

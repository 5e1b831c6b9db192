using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Told by a client about I/O failures and successful requests.
    /// </summary>
    internal interface IExceptionListener
    {
        void OnIOException();

        Task OnIOExceptionAsync();

        void OnSuccess();
    }
}

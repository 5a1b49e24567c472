using System.Threading.Tasks;

namespace Ixbelio.Framework
{
    /// <summary>
    /// A dialog whose OK button runs an asynchronous step.
    /// </summary>
    public abstract class OkCancelAsyncViewModel : OkCancelViewModel
    {
        protected abstract Task ContinueAsync();

        /// <summary>
        /// This is async void, so the OK command does not wait for ContinueAsync or receive its
        /// exception.
        /// </summary>
        protected override async void Continue()
        {
            await ContinueAsync();
        }
    }
}

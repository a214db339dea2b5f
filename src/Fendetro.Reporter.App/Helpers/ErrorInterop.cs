/*
 * Shows a message to the user in the browser's alert dialog, invoked over JS interop.
 */
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace Fendetro.Reporter.App.Helpers
{
    public class ErrorInterop
    {
        private readonly IJSRuntime _js;

        public ErrorInterop(IJSRuntime js)
        {
            _js = js;
        }

        public async Task ShowError(string message)
        {
            await _js.InvokeVoidAsync("alert", message);
        }
    }
}

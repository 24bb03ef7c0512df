// Stand-in for Prism's Prism.Services.IPageDialogService (Prism.Forms is not served here) and for
// the phone's alert: PageDialogService writes the alert to the console and reads the answer from
// standard input.
using System;
using System.Threading.Tasks;

namespace Prism.Services
{
    /// <summary>
    /// Shows alerts to the user.
    /// </summary>
    public interface IPageDialogService
    {
        /// <summary>
        /// Shows a message with one button that closes it.
        /// </summary>
        Task DisplayAlertAsync(string title, string message, string cancelButton);

        /// <summary>
        /// Asks a question with an accept and a cancel button.
        /// </summary>
        /// <returns><c>true</c> when the user accepts.</returns>
        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
    }

    /// <summary>
    /// Console alert: the accept text, or its first letter, accepts; anything else or no input
    /// cancels.
    /// </summary>
    public class PageDialogService : IPageDialogService
    {
        public Task DisplayAlertAsync(string title, string message, string cancelButton)
        {
            Console.WriteLine($"[{title}] {message} [{cancelButton}]");
            return Task.CompletedTask;
        }

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
        {
            Console.WriteLine($"[{title}] {message} [{acceptButton}/{cancelButton}]");
            var answer = Console.ReadLine()?.Trim() ?? "";
            var accepted = answer.Length > 0 &&
                (string.Equals(answer, acceptButton, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(answer, acceptButton.Substring(0, 1), StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(accepted);
        }
    }
}

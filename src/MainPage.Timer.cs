/*
 * Declares the page's numbered set of states and a helper that keeps running an async action on a
 * PeriodicTimer until a token is cancelled.
 */
using Microsoft.Maui.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace harmonizer_mobile
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The values are explicit and grouped in blocks of ten (0–1, 10–13, 20–28, 30–32), so
        /// renumbering one changes what any stored or cast number means.
        /// </summary>
        public enum States
        {
            Startup = 0,
            Parameters = 1,
            BackgroundReady = 10,
            BackgroundRunning = 11,
            BackgroundComplete = 12,
            BackgroundError = 13,
            RecordReady = 20,
            Recording = 21,
            PreAnalyzing = 22,
            Payment = 23,
            Analyzing = 24,
            ChatterNotFound = 25,
            ChatterFound2 = 26,
            ChatterFound3 = 27,
            ChatterError = 28,
            Playing = 30,
            PgmlConfirmResults = 31,
            PgmlRejectResults = 32
        };
        /// <summary>
        /// The action runs once straight away, before the first wait. The token is only checked at
        /// the wait, so a cancel during a running action takes effect after it returns. Exceptions
        /// from the action itself, including cancellation, are swallowed.
        /// </summary>
        async Task RunPeriodicAsync(TimeSpan interval, Func<Task> action, CancellationToken cancellationToken)
        {
            using var timer = new PeriodicTimer(interval);

            while (true)
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                }
                // A tick that throws still waits for the next one, so the loop never spins.
                try
                {
                    await timer.WaitForNextTickAsync(cancellationToken);
                }
                // When the timer throws an OperationCanceledException, it means the timer was stopped
                catch (OperationCanceledException ex)
                {
                    break;
                }
            }
        }
    }
}

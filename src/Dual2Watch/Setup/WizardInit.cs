/*
 * Races a task against a delay, so slow startup steps end in a TimeoutException instead of waiting
 * forever.
 */
using Microsoft.Web.WebView2.Core;

namespace Dual2Watch.Setup;

internal static class WizardInit
{
    public static async Task<T> WithTimeout<T>(Task<T> task, int seconds, string what)
    {
        // On timeout only the wait is dropped; the task itself keeps running.
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            throw new TimeoutException($"{what} did not complete within {seconds}s.");
        // Awaiting again rethrows the task's own exception if it faulted.
        return await task;
    }

    public static async Task WithTimeout(Task task, int seconds, string what)
    {
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            throw new TimeoutException($"{what} did not complete within {seconds}s.");
        await task;
    }
}

// Host stand-in for the MAUI platform: the dialogs. MAUI 10 answers DisplayAlert, DisplayActionSheet and
// DisplayPromptAsync through keyed services (Func<Page, AlertArguments, Task<bool>> under
// "Microsoft.Maui.Controls.DisplayAlert", ...) found in the window's MauiContext. The stand-in prints
// each dialog and answers with a choice a test queued (Dialogs.Enqueue), else Cancel.
using System.Collections.Concurrent;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Host;

public enum DialogKind { Alert, ActionSheet, Prompt }

/// <summary>A dialog the app showed, and the answer it got (null: cancelled/dismissed).</summary>
public sealed record DialogRecord(
    DialogKind Kind, string Page, string? Title, string? Message, IReadOnlyList<string> Buttons, string? Answer)
{
    public override string ToString() =>
        $"{Kind} \"{Title}\" {Message} [{string.Join(" | ", Buttons)}] -> {Answer ?? "(cancel)"}";
}

/// <summary>Answers the app's dialogs: queued choices first, else Cancel.</summary>
public static class Dialogs
{
    // Key strings as in Microsoft.Maui.Controls.Platform.AlertManager (10.0.100).
    public const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    public const string ActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";
    public const string PromptKey = "Microsoft.Maui.Controls.DisplayPrompt";

    private static readonly ConcurrentQueue<string?> s_answers = new();
    internal static readonly RecordList<DialogRecord> s_shown = new();

    /// <summary>
    /// Queues the choice for the next dialog: a button's text (alert: the accept text gives true; action
    /// sheet: that button), or a prompt's text. null answers Cancel.
    /// </summary>
    public static void Enqueue(params string?[] answers)
    {
        foreach (var a in answers) s_answers.Enqueue(a);
    }

    /// <summary>Every dialog shown since the start (or Clear), in order.</summary>
    public static IReadOnlyList<DialogRecord> Shown => s_shown.Snapshot();

    /// <summary>Waits for a dialog (shown from now on, or already shown, matching the predicate).</summary>
    public static Task<DialogRecord> WaitForAsync(Func<DialogRecord, bool>? predicate = null, TimeSpan? timeout = null) =>
        s_shown.WaitForAsync(predicate ?? (_ => true), timeout ?? AppHost.DefaultTimeout, "dialog");

    public static void Clear()
    {
        s_answers.Clear();
        s_shown.Clear();
    }

    internal static Task<bool> Alert(Page page, AlertArguments args)
    {
        var buttons = new List<string>();
        if (args.Accept is not null) buttons.Add(args.Accept);
        if (args.Cancel is not null) buttons.Add(args.Cancel);
        var choice = Next(buttons);
        var accepted = choice is not null && choice == args.Accept;
        return Show(new DialogRecord(DialogKind.Alert, Name(page), args.Title, args.Message, buttons,
            accepted ? args.Accept : args.Cancel), accepted);
    }

    internal static Task<string> ActionSheet(Page page, ActionSheetArguments args)
    {
        var buttons = new List<string>(args.Buttons ?? Enumerable.Empty<string>());
        if (args.Destruction is not null) buttons.Add(args.Destruction);
        if (args.Cancel is not null) buttons.Add(args.Cancel);
        var choice = Next(buttons) ?? args.Cancel; // no cancel button: dismissed (null)
        return Show(new DialogRecord(DialogKind.ActionSheet, Name(page), args.Title, null, buttons, choice), choice!);
    }

    internal static Task<string> Prompt(Page page, PromptArguments args)
    {
        var buttons = new List<string> { args.Accept, args.Cancel };
        s_answers.TryDequeue(out var text); // any text, null cancels
        return Show(new DialogRecord(DialogKind.Prompt, Name(page), args.Title, args.Message, buttons, text), text!);
    }

    private static string? Next(List<string> buttons)
    {
        if (!s_answers.TryDequeue(out var choice) || choice is null) return null;
        if (buttons.Contains(choice)) return choice;
        Console.WriteLine($"[dialog] queued answer \"{choice}\" is none of the buttons; cancelling");
        return null;
    }

    private static Task<T> Show<T>(DialogRecord record, T answer)
    {
        var text = record.Kind switch
        {
            DialogKind.Alert => $"[alert] {record.Title}: {record.Message} [{string.Join(" | ", record.Buttons)}]",
            DialogKind.ActionSheet => $"[action sheet] {record.Title} [{string.Join(" | ", record.Buttons)}]",
            _ => $"[prompt] {record.Title}: {record.Message}"
        };
        Console.WriteLine($"{text} -> {record.Answer ?? "(cancel)"}");
        s_shown.Add(record);
        // The user answers later, not inside the call: complete on a later turn of the UI thread.
        var tcs = new TaskCompletionSource<T>();
        var ui = UiThread.ForCurrentThread;
        if (ui is null || !ui.Post(() => tcs.TrySetResult(answer))) tcs.TrySetResult(answer);
        return tcs.Task;
    }

    private static string Name(Page page) => page?.GetType().Name ?? "";
}

/// <summary>The addresses the app asked the browser to open.</summary>
public static class BrowserLog
{
    public static IReadOnlyList<string> Opened => Essentials.Browser.Opened.Snapshot();

    public static Task<string> WaitForAsync(Func<string, bool>? predicate = null, TimeSpan? timeout = null) =>
        Essentials.Browser.Opened.WaitForAsync(predicate ?? (_ => true), timeout ?? AppHost.DefaultTimeout, "browser address");

    public static void Clear() => Essentials.Browser.Opened.Clear();
}

/// <summary>The network switch: Connectivity.NetworkAccess, and ConnectivityChanged when it changes.</summary>
public static class Network
{
    public static bool IsOnline => Essentials.Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;

    /// <summary>Switches connectivity and raises ConnectivityChanged (on the calling thread) if it changed.</summary>
    public static void SetOnline(bool online) => Essentials.Connectivity.Set(online);
}

/// <summary>A thread-safe record with waiting.</summary>
internal sealed class RecordList<T>
{
    private readonly object _gate = new();
    private readonly List<T> _items = new();
    private readonly List<(Func<T, bool> Match, TaskCompletionSource<T> Done)> _waiters = new();

    public void Add(T item)
    {
        List<TaskCompletionSource<T>> done = new();
        lock (_gate)
        {
            _items.Add(item);
            for (var i = _waiters.Count - 1; i >= 0; i--)
            {
                if (!_waiters[i].Match(item)) continue;
                done.Add(_waiters[i].Done);
                _waiters.RemoveAt(i);
            }
        }
        foreach (var d in done) d.TrySetResult(item);
    }

    public IReadOnlyList<T> Snapshot()
    {
        lock (_gate) return _items.ToArray();
    }

    public void Clear()
    {
        lock (_gate) _items.Clear();
    }

    public async Task<T> WaitForAsync(Func<T, bool> match, TimeSpan timeout, string what)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            foreach (var item in _items)
                if (match(item)) return item;
            _waiters.Add((match, tcs));
        }
        if (await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task) return await tcs.Task;
        lock (_gate) _waiters.RemoveAll(w => w.Done == tcs);
        throw new TimeoutException($"No {what} as expected within {timeout.TotalSeconds:0.#} s; seen: " +
                                   string.Join(", ", Snapshot()));
    }
}

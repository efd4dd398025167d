// Stand-in for the phone's dialog windows: alerts, action sheets and prompts show on the screen
// and are answered from answers a person or a test gives, in order.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace DeviceStandIn;

public static class Dialogs
{
    /// <summary>The answer "Cancel" for a prompt or sheet means the cancel button.</summary>
    public const string CancelAnswer = "<cancel>";

    static readonly Queue<string> answers = new();
    static readonly List<(string Text, TaskCompletionSource<string> Answer)> open = new();

    /// <summary>Answers the oldest open dialog, or keeps the answer for the next one.</summary>
    public static void Answer(string text)
    {
        TaskCompletionSource<string> pending = null;
        lock (open)
        {
            if (open.Count > 0) { pending = open[0].Answer; open.RemoveAt(0); }
            else lock (answers) answers.Enqueue(text);
        }
        pending?.TrySetResult(text);
    }

    public static void Reset()
    {
        lock (open) { foreach (var d in open) d.Answer.TrySetCanceled(); open.Clear(); }
        lock (answers) answers.Clear();
    }

    static Task<string> Ask(string text)
    {
        lock (open)
        {
            lock (answers) if (answers.Count > 0) return Task.FromResult(answers.Dequeue());
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            open.Add((text, tcs));
            return tcs.Task;
        }
    }

    internal static async Task<bool> Alert(Page page, AlertArguments args)
    {
        var text = $"{args.Title} | {args.Message} [{string.Join("/", new[] { args.Accept, args.Cancel }.Where(b => b != null))}]";
        Screen.Show("alert", text);
        if (args.Accept == null) return false;
        var answer = await Ask(text);
        return answer == args.Accept;
    }

    internal static async Task<string> ActionSheet(Page page, ActionSheetArguments args)
    {
        var text = $"{args.Title} [{string.Join("/", args.Buttons.Concat(new[] { args.Destruction, args.Cancel }).Where(b => b != null))}]";
        Screen.Show("sheet", text);
        var answer = await Ask(text);
        return answer == CancelAnswer ? args.Cancel : answer;
    }

    internal static async Task<string> Prompt(Page page, PromptArguments args)
    {
        var text = $"{args.Title} | {args.Message} ({args.Placeholder}) [{string.Join("/", new[] { args.Accept, args.Cancel }.Where(b => b != null))}]";
        Screen.Show("prompt", text);
        var answer = await Ask(text);
        if (answer == CancelAnswer) return null;
        return args.MaxLength > 0 && answer.Length > args.MaxLength ? answer.Substring(0, args.MaxLength) : answer;
    }
}

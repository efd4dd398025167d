// Stand-in for Acr.UserDialogs: prompts and action sheets handed on to MAUI's page dialogs; the
// chosen action of a sheet is then run.
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Acr.UserDialogs;

public enum InputType { Default, EmailAddress, Name, Number, DecimalNumber, Password, NumericPassword, Phone, Url }

public class PromptResult
{
    public PromptResult(bool ok, string text) { Ok = ok; Text = text; }
    public bool Ok { get; }
    public string Text { get; }
    public string Value => Text;
}

public class PromptConfig
{
    public string Title { get; set; }
    public string Message { get; set; }
    public string OkText { get; set; } = "OK";
    public string CancelText { get; set; } = "Cancel";
    public string Placeholder { get; set; }
    public int? MaxLength { get; set; }
    public InputType InputType { get; set; }
    public bool IsCancellable { get; set; } = true;

    public PromptConfig SetTitle(string title) { Title = title; return this; }
    public PromptConfig SetMessage(string message) { Message = message; return this; }
    public PromptConfig SetOkText(string text) { OkText = text; return this; }
    public PromptConfig SetCancelText(string text) { CancelText = text; return this; }
    public PromptConfig SetPlaceholder(string text) { Placeholder = text; return this; }
    public PromptConfig SetMaxLength(int maxLength) { MaxLength = maxLength; return this; }
    public PromptConfig SetInputMode(InputType inputType) { InputType = inputType; return this; }
}

public class ActionSheetOption
{
    public ActionSheetOption(string text, Action action) { Text = text; Action = action; }
    public string Text { get; }
    public Action Action { get; }
}

public class ActionSheetConfig
{
    public string Title { get; set; }
    public bool UseBottomSheet { get; set; }
    public ActionSheetOption Cancel { get; set; }
    public IList<ActionSheetOption> Options { get; } = new List<ActionSheetOption>();

    public ActionSheetConfig SetTitle(string title) { Title = title; return this; }
    public ActionSheetConfig SetUseBottomSheet(bool useBottomSheet) { UseBottomSheet = useBottomSheet; return this; }
    public ActionSheetConfig SetCancel(string text = null, Action action = null) { Cancel = new ActionSheetOption(text ?? "Cancel", action); return this; }
    public ActionSheetConfig Add(string text, Action action = null) { Options.Add(new ActionSheetOption(text, action)); return this; }
}

public interface IUserDialogs
{
    Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default, CancellationToken? cancelToken = null);
    Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null);
    IDisposable ActionSheet(ActionSheetConfig config);
}

public class UserDialogs : IUserDialogs
{
    public static IUserDialogs Instance { get; set; } = new UserDialogs();

    static Page Page => Application.Current.Windows[0].Page;

    public Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default, CancellationToken? cancelToken = null)
        => PromptAsync(new PromptConfig { Message = message, Title = title, OkText = okText ?? "OK", CancelText = cancelText ?? "Cancel", Placeholder = placeholder, InputType = inputType }, cancelToken);

    /// <summary>
    /// The cancellation token is never read, and Password and NumericPassword only choose a
    /// keyboard. Input is therefore not masked or cancellable, as it is in Acr.UserDialogs.
    /// </summary>
    public async Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null)
    {
        var keyboard = config.InputType switch
        {
            InputType.Number or InputType.DecimalNumber or InputType.NumericPassword => Keyboard.Numeric,
            InputType.EmailAddress => Keyboard.Email,
            InputType.Phone => Keyboard.Telephone,
            InputType.Url => Keyboard.Url,
            _ => Keyboard.Default
        };
        var text = await Page.DisplayPromptAsync(config.Title, config.Message, config.OkText,
            config.IsCancellable ? config.CancelText : null, config.Placeholder, config.MaxLength ?? -1, keyboard);
        return new PromptResult(text != null, text ?? "");
    }

    /// <summary>
    /// UseBottomSheet is ignored. Disposing the returned object only cancels the token, so a sheet
    /// already shown stays open and just runs no action, whereas Acr.UserDialogs dismisses the
    /// dialog.
    /// </summary>
    public IDisposable ActionSheet(ActionSheetConfig config)
    {
        var cts = new CancellationTokenSource();
        Page.Dispatcher.Dispatch(async () =>
        {
            var chosen = await Page.DisplayActionSheet(config.Title, config.Cancel?.Text, null, config.Options.Select(o => o.Text).ToArray());
            if (cts.IsCancellationRequested) return;
            var option = config.Options.FirstOrDefault(o => o.Text == chosen) ?? (chosen == config.Cancel?.Text ? config.Cancel : null);
            // Run as the platform's click callback would be: on its own, outside this wait.
            if (option?.Action != null) Page.Dispatcher.Dispatch(option.Action);
        });
        return cts;
    }
}

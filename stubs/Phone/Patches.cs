// Phone stand-in: what plain net10.0 MAUI has no hook for, patched at run time with Harmony.
// Permissions answer as the person set them (granted unless `deny NAME`); page alerts, prompts and
// action sheets are printed and wait for the person's `answer`; a picked or captured file is read
// from its path, as the platform's file result does.
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace PhoneStandIn;

/// <summary>An alert, prompt or action sheet waiting for the person's answer.</summary>
public sealed class PendingAlert
{
    public string Line { get; init; }
    /// <summary>Takes the answer (null: none given); returns an error text when it does not fit.</summary>
    public Func<string, string> Answer { get; init; }
}

static class Patches
{
    static bool _applied;

    /// <summary>The running host; the patches report to it.</summary>
    internal static PhoneHost Host;

    public static void Apply()
    {
        if (_applied) return;
        _applied = true;
        var harmony = new Harmony("phone-stand-in");

        foreach (var type in typeof(Permissions).GetNestedTypes())
        foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
        {
            if (method.IsAbstract) continue;
            var prefix = method.Name switch
            {
                "CheckStatusAsync" or "RequestAsync" => nameof(PermissionStatusPrefix),
                "ShouldShowRationale" => nameof(FalsePrefix),
                "EnsureDeclared" => nameof(SkipPrefix),
                _ => null,
            };
            if (prefix != null) harmony.Patch(method, prefix: new HarmonyMethod(typeof(Patches), prefix));
        }

        foreach (var method in typeof(Page).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
        {
            var prefix = method.Name switch
            {
                "DisplayAlert" or "DisplayAlertAsync" when method.ReturnType == typeof(Task<bool>) => nameof(ConfirmPrefix),
                "DisplayAlert" or "DisplayAlertAsync" => nameof(AlertPrefix),
                "DisplayPromptAsync" => nameof(PromptPrefix),
                "DisplayActionSheet" or "DisplayActionSheetAsync" => nameof(ActionSheetPrefix),
                _ => null,
            };
            if (prefix != null) harmony.Patch(method, prefix: new HarmonyMethod(typeof(Patches), prefix));
        }

        var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        harmony.Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", flags), prefix: new HarmonyMethod(typeof(Patches), nameof(OpenReadPrefix)));
        harmony.Patch(typeof(FileBase).GetMethod("PlatformGetContentType", flags), prefix: new HarmonyMethod(typeof(Patches), nameof(ContentTypePrefix)));
    }

    static bool OpenReadPrefix(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    static bool ContentTypePrefix(string extension, ref string __result)
    {
        // Only four extensions get an image type. Every other one, and a null extension, gives
        // application/octet-stream, where the platform looks the type up in its own MIME table.
        __result = extension?.TrimStart('.').ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "png" => "image/png",
            "gif" => "image/gif",
            _ => "application/octet-stream",
        };
        return false;
    }

    static bool PermissionStatusPrefix(object __instance, ref Task<PermissionStatus> __result)
    {
        // Checking and requesting both answer at once with the set status, so no permission dialog
        // ever appears. The nested permission class's name is what Host.IsDenied is asked about.
        __result = Task.FromResult(Host.IsDenied(__instance.GetType().Name) ? PermissionStatus.Denied : PermissionStatus.Granted);
        return false;
    }

    static bool FalsePrefix(ref bool __result) => __result = false;

    static bool SkipPrefix() => false;

    static string Arg(MethodBase method, object[] args, string name)
    {
        var p = method.GetParameters().FirstOrDefault(p => p.Name == name);
        return p == null ? null : args[p.Position] as string;
    }

    static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    // DisplayAlert(title, message, accept, cancel): true for the accept button.
    static bool ConfirmPrefix(MethodBase __originalMethod, object[] __args, ref Task<bool> __result)
    {
        string accept = Arg(__originalMethod, __args, "accept"), cancel = Arg(__originalMethod, __args, "cancel");
        var tcs = new TaskCompletionSource<bool>();
        Host.ShowAlert(new PendingAlert
        {
            Line = $"ALERT: {Arg(__originalMethod, __args, "title")} | {Arg(__originalMethod, __args, "message")} | [{accept}] [{cancel}]",
            Answer = a =>
            {
                // A blank answer counts as cancel. Text that matches neither button leaves the
                // task open and returns the hint, so the person can answer again.
                if (string.IsNullOrWhiteSpace(a) || Same(a, cancel)) tcs.SetResult(false);
                else if (Same(a, accept)) tcs.SetResult(true);
                else return $"answer {accept} or {cancel}";
                return null;
            },
        });
        __result = tcs.Task;
        return false;
    }

    // DisplayAlert(title, message, cancel): one button.
    static bool AlertPrefix(MethodBase __originalMethod, object[] __args, ref Task __result)
    {
        var tcs = new TaskCompletionSource();
        Host.ShowAlert(new PendingAlert
        {
            Line = $"ALERT: {Arg(__originalMethod, __args, "title")} | {Arg(__originalMethod, __args, "message")} | [{Arg(__originalMethod, __args, "cancel")}]",
            Answer = _ => { tcs.SetResult(); return null; },
        });
        __result = tcs.Task;
        return false;
    }

    // DisplayPromptAsync: the answer is the typed text; no text cancels (null).
    static bool PromptPrefix(MethodBase __originalMethod, object[] __args, ref Task<string> __result)
    {
        var tcs = new TaskCompletionSource<string>();
        var initial = Arg(__originalMethod, __args, "initialValue");
        // An empty answer resolves to null, the same as cancel, so an accepted empty text is never
        // returned.
        Host.ShowAlert(new PendingAlert
        {
            Line = $"PROMPT: {Arg(__originalMethod, __args, "title")} | {Arg(__originalMethod, __args, "message")} | [{Arg(__originalMethod, __args, "accept")}] [{Arg(__originalMethod, __args, "cancel")}]"
                + (string.IsNullOrEmpty(initial) ? "" : $" (text: {initial})"),
            Answer = a => { tcs.SetResult(string.IsNullOrEmpty(a) ? null : a); return null; },
        });
        __result = tcs.Task;
        return false;
    }

    // DisplayActionSheet(title, cancel, destruction, [flowDirection,] buttons): the chosen button's text.
    static bool ActionSheetPrefix(MethodBase __originalMethod, object[] __args, ref Task<string> __result)
    {
        string cancel = Arg(__originalMethod, __args, "cancel"), destruction = Arg(__originalMethod, __args, "destruction");
        var buttons = (__args.Last() as string[] ?? Array.Empty<string>()).Append(destruction).Append(cancel).Where(b => b != null).ToList();
        var tcs = new TaskCompletionSource<string>();
        Host.ShowAlert(new PendingAlert
        {
            Line = $"SHEET: {Arg(__originalMethod, __args, "title")} | " + string.Join(" ", buttons.Select(b => $"[{b}]")),
            Answer = a =>
            {
                // A blank answer picks the cancel text, even when the sheet has no cancel button
                // and that text is null.
                if (string.IsNullOrWhiteSpace(a)) { tcs.SetResult(cancel); return null; }
                var button = buttons.FirstOrDefault(b => Same(a, b));
                if (button == null) return "answer one of " + string.Join(", ", buttons);
                tcs.SetResult(button);
                return null;
            },
        });
        __result = tcs.Task;
        return false;
    }
}

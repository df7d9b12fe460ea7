/*
 * Bundles one Prism dialog request: names, parameters and a callback for its result.
 */
using System;
using Prism.Services.Dialogs;

namespace DradaLio.Shared.Prism;

public class DialogContext
{
    /// <summary>
    /// Only Name is set; other properties stay null until assigned.
    /// </summary>
    public DialogContext(string name)
    {
        Name = name;
    }
    public string Name { get; set; }
    public string WindowName { get; set; }
    public string CacheName { get; set; }
    public Action<IDialogResult> Callback { get; set; }
    public IDialogParameters DialogParameters { get; set; }
}

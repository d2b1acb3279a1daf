/*
 * Builds an MVVM Light message asking whoever receives it to show an open-file dialog and return
 * the choice through a callback. The builder gathers one callback, for single or multiple
 * selection, plus the filter string and start directory. Build hands them to the message's
 * internal constructor. The message itself holds only data.
 */
using System;
using GalaSoft.MvvmLight.Messaging;

namespace RenriNex.ViewModels;

public class OpenFileDialogMessage : MessageBase
{public Action<string[]> CallbackMulti { get; private set; } 
    public Action<string> Callback { get; private set; }
    public string Filters { get; private set; } 
    public string InitialDirectory { get; set; } 

    /// <summary>
    /// True exactly when the multi-select callback was supplied, telling a receiver which of the
    /// two callbacks is filled.
    /// </summary>
    public bool AllowMultipleFileSelection => this.CallbackMulti != null;

    internal OpenFileDialogMessage(Action<string[]> callbackMulti, Action<string> callbackSingle, string filter, string initialDirectory)
    {
        this.CallbackMulti = callbackMulti;
        this.Callback = callbackSingle;
        this.Filters = filter;
        this.InitialDirectory = initialDirectory;
    }
}

public class OpenFileDialogMessageBuilder
{
    private Action<string[]> CallbackMulti;
    private Action<string> Callback; 
    private string Filters;
    private string InitialDirectory;

    /// <summary>
    /// Throws when a single-select callback is already set. Passing null doesn't block a later
    /// single-select call, and calling it again replaces the callback.
    /// </summary>
    public OpenFileDialogMessageBuilder WithMultipleFileSelection(Action<string[]> callback)
    {
        if (this.Callback != null)
        {
            throw new InvalidOperationException("EitherMultiOrSingleSelectionIsPossible1");
        }
        this.CallbackMulti = callback;
        return this;
    }

    public OpenFileDialogMessageBuilder WithSingleFileSelection(Action<string> callback)
    {
        if (this.CallbackMulti != null)
        {
            throw new InvalidOperationException("EitherMultiOrSingleSelectionIsPossible2");
        }
        this.Callback = callback;
        return this;
    }

    public OpenFileDialogMessageBuilder OpenIn(string initDir)
    {
        this.InitialDirectory = initDir;
        return this;
    }

    public OpenFileDialogMessageBuilder RestrictExtensions(string filters)
    {
        this.Filters = filters;
        return this;
    }

    /// <summary>
    /// No callback is required: with neither set, AllowMultipleFileSelection is false and Callback
    /// is null. Each call returns a new message from the same settings.
    /// </summary>
    public OpenFileDialogMessage Build()
    {
        return new OpenFileDialogMessage(this.CallbackMulti, this.Callback, Filters, InitialDirectory);
    }
}

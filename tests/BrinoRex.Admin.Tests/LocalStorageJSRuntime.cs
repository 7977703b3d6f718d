/*
 * Fakes the JS runtime for tests. It serves localStorage getItem, setItem and removeItem from an
 * in-memory dictionary and records every other call for assertions.
 */
using Microsoft.JSInterop;

namespace BrinoRex.Admin.Tests;

/// <summary>
/// The browser's localStorage for tests: getItem, setItem and removeItem over a dictionary; any
/// other call returns the default value.
/// </summary>
public sealed class LocalStorageJSRuntime : IJSRuntime
{
    /// <summary>
    /// Stored keys and values; tests can seed or inspect them directly.
    /// </summary>
    public Dictionary<string, string> Items { get; } = [];

    /// <summary>
    /// Each call that is not a localStorage one, with an empty array when no arguments were passed.
    /// </summary>
    public List<(string Identifier, object?[] Arguments)> Calls { get; } = [];

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        => InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        object? result = null;
        switch (identifier)
        {
            case "localStorage.getItem":
                // A missing key gives null, as the browser's getItem does.
                result = Items.GetValueOrDefault((string)args![0]!);
                break;
            case "localStorage.setItem":
                Items[(string)args![0]!] = (string)args[1]!;
                break;
            case "localStorage.removeItem":
                Items.Remove((string)args![0]!);
                break;
            default:
                Calls.Add((identifier, args ?? []));
                break;
        }

        // result stays null except for a getItem hit. Callers must therefore ask for a reference
        // or nullable TValue, because unboxing null into a plain value type throws.
        return ValueTask.FromResult((TValue)result!);
    }
}

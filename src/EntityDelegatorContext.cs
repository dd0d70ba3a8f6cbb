using System;
using System.Collections.Generic;
using System.Threading;

namespace TalroLia.Entity.Api;

public class EntityDelegatorContext : IEntityDelegatorContext
{
    private static readonly IReadOnlyDictionary<string, string> EmptyValues
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The stack lives in an AsyncLocal, so it flows into awaited and spawned work; those flows
    /// share one stack object, so a push or pop in one is seen by all.
    /// </summary>
    private static readonly AsyncLocal<Stack<Dictionary<string, string>>?> ScopeStack = new();

    public IReadOnlyDictionary<string, string> Values
    {
        get
        {
            var stack = ScopeStack.Value;
            if (stack == null || stack.Count == 0)
            {
                return EmptyValues;
            }

            return stack.Peek();
        }
    }

    public void Merge(IReadOnlyDictionary<string, string> values)
    {
        // Merge writes into the current top scope, opening a root scope if none exists; an outer
        // scope keeps the value after an inner one closes.
        if (values == null || values.Count == 0) return;
        var scope = EnsureCurrentScope();
        foreach (var kvp in values)
        {
            // Blank keys are dropped and null values stored as empty strings.
            if (string.IsNullOrWhiteSpace(kvp.Key)) continue;
            scope[kvp.Key] = kvp.Value ?? string.Empty;
        }
    }

    public IDisposable BeginScope(IReadOnlyDictionary<string, string> values)
    {
        var stack = EnsureStack();
        // Copies the outer scope so overrides here never change it; the top of the stack always
        // holds the full merged view.
        var newScope = new Dictionary<string, string>(stack.Count > 0 ? stack.Peek() : new Dictionary<string, string>(StringComparer.Ordinal),
            StringComparer.Ordinal);
        if (values != null)
        {
            foreach (var kvp in values)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key)) continue;
                newScope[kvp.Key] = kvp.Value ?? string.Empty;
            }
        }

        stack.Push(newScope);
        return new Scope(stack);
    }

    private static Stack<Dictionary<string, string>> EnsureStack()
    {
        var stack = ScopeStack.Value;
        if (stack != null) return stack;
        stack = new Stack<Dictionary<string, string>>();
        ScopeStack.Value = stack;
        return stack;
    }

    private static Dictionary<string, string> EnsureCurrentScope()
    {
        var stack = EnsureStack();
        if (stack.Count == 0)
        {
            stack.Push(new Dictionary<string, string>(StringComparer.Ordinal));
        }

        return stack.Peek();
    }

    private sealed class Scope : IDisposable
    {
        private readonly Stack<Dictionary<string, string>> stack;
        private bool disposed;

        public Scope(Stack<Dictionary<string, string>> stack)
        {
            this.stack = stack;
        }

        public void Dispose()
        {
            // Dispose pops whatever is on top, not necessarily its own scope, so scopes must be
            // disposed in reverse order of opening.
            if (disposed || stack.Count == 0) return;
            stack.Pop();
            disposed = true;
        }
    }
}

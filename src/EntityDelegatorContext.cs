/*
 * Keeps a stack of string key-value scopes for each async flow: BeginScope pushes a copy of the
 * current top plus new values, Merge writes into the top scope, Values reads it, and disposing a
 * scope restores the earlier stack. Blank keys are skipped and null values are stored as empty
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TalroLia.Entity.Api;

public class EntityDelegatorContext : IEntityDelegatorContext
{
    /// <summary>
    /// Shared read-only result for when no scope exists, so Values never returns null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyValues
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The stack lives in an AsyncLocal, so it flows into awaited and spawned work. BeginScope
    /// gives its flow a copy of the stack, so a scope begun in one flow is not seen by another.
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

            // Returns the live top dictionary, so later Merge calls show through it.
            return stack.Peek();
        }
    }

    public void Merge(IReadOnlyDictionary<string, string> values)
    {
        if (values == null || values.Count == 0) return;
        // Creates a stack and an empty bottom scope if this flow has none, so Merge works outside
        // any BeginScope.
        var scope = EnsureCurrentScope();
        foreach (var kvp in values)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key)) continue;
            scope[kvp.Key] = kvp.Value ?? string.Empty;
        }
    }

    public IDisposable BeginScope(IReadOnlyDictionary<string, string> values)
    {
        var outer = ScopeStack.Value;
        // Reversing keeps the order: an outer stack enumerating A (top), B is pushed as B then A,
        // so A stays on top.
        var stack = outer == null ? new Stack<Dictionary<string, string>>() : new Stack<Dictionary<string, string>>(outer.Reverse());
        // The new scope starts as a copy of the outer top, so its writes never change the outer
        // dictionary.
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
        ScopeStack.Value = stack;
        // Captures the stack as it was before this call; disposing sets it back rather than
        // popping.
        return new Scope(outer);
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
        private readonly Stack<Dictionary<string, string>>? outer;
        private bool disposed;

        public Scope(Stack<Dictionary<string, string>>? outer)
        {
            this.outer = outer;
        }

        public void Dispose()
        {
            // Dispose gives the flow back the stack it had before this scope began.
            if (disposed) return;
            ScopeStack.Value = outer;
            disposed = true;
        }
    }
}

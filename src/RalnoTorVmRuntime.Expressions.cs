/*
 * Evaluates the interpreter's expression trees and holds its memory-cleanup helpers. Evaluate
 * switches on the node kind and recurses into child nodes. Calls evaluate their arguments into a
 * rented list, then run a user function in a rented scope under globals, or else a builtin.
 * Literals and variable slots are cached on the nodes themselves. Assignments and ++/-- both write
 * through AssignTarget, which converts values for typed variables but stores array items as given.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Numerics;
using System.Windows.Forms;

internal static partial class RalnoTorVmRuntime {
private sealed partial class CbVm {
    /// <summary>
    /// Each prepared plan and global slot is handed back through its release method before the
    /// dictionaries are cleared. Clearing them alone would drop the objects without releasing them.
    /// With functions emptied, EvaluateCall sends every name to CallBuiltin until user functions
    /// are registered again.
    /// </summary>
    private void ClearRetainedInterpreterState() {
        foreach (PreparedFastFpsPlan plan in preparedFpsPlans.Values) ReleasePreparedFastFpsPlan(plan);
        preparedFpsPlans.Clear();
        foreach (CbSlot slot in globals.Values.Values) ReleaseSlot(slot);
        globals.Values.Clear();
        functions.Clear();
        libraries.Clear();
        DropReusablePools();
    }
    /// <summary>
    /// The interpreter's own retained caches are released first. The measured
    /// CbRuntimeMemory.CompactAndTrim runs last, and its before/after result becomes the
    /// script-visible return value.
    /// </summary>
    private CbValue CleanupMemory() {
        ui.TrimRetainedMemory();
        DisposeTaggedIndexes();
        DropReusablePools();
        return MemoryCleanupValue(CbRuntimeMemory.CompactAndTrim());
    }
    /// <summary>
    /// Holds eight integers in before/after pairs: working set, paged bytes, private bytes, then
    /// page faults. For example, element 4 is private bytes before cleanup and element 5 is private
    /// bytes after.
    /// </summary>
    private static CbValue MemoryCleanupValue(CbRuntimeMemoryCleanupResult result) {
        return CbValue.FromArray(new List<CbValue> {
            IntegerValue(result.Before.WorkingSetBytes),
            IntegerValue(result.After.WorkingSetBytes),
            IntegerValue(result.Before.PagedBytes),
            IntegerValue(result.After.PagedBytes),
            IntegerValue(result.Before.PrivateBytes),
            IntegerValue(result.After.PrivateBytes),
            IntegerValue(result.Before.PageFaultCount),
            IntegerValue(result.After.PageFaultCount)
        });
    }
    private CbValue Evaluate(CbNode node, CbScope scope) {
        switch (node.Kind) {
            case CbNodeKind.Literal: return EvaluateLiteral(node);
            case CbNodeKind.Variable: return ReadVariable(scope, node);
            case CbNodeKind.Array: return EvaluateArray(node, scope);
            case CbNodeKind.Index: return ReadIndex(Evaluate(node.Children[0], scope), Evaluate(node.Children[1], scope));
            case CbNodeKind.Call: return EvaluateCall(node, scope);
            case CbNodeKind.Unary: return EvaluateUnary(node, scope);
            case CbNodeKind.Binary: return EvaluateBinary(node, scope);
            case CbNodeKind.Assign: return EvaluateAssign(node, scope);
            // Only the chosen branch is evaluated, so side effects in the other branch never run.
            case CbNodeKind.Ternary: return Truthy(Evaluate(node.Children[0], scope)) ? Evaluate(node.Children[1], scope) : Evaluate(node.Children[2], scope);
            default: throw new CbVmRuntimeException("Unsupported expression node " + node.Kind.ToString(CultureInfo.InvariantCulture) + ".");
        }
    }
    /// <summary>
    /// The first evaluation stores the parsed value on the node, so later evaluations skip parsing.
    /// Extra tags the literal kind. For "bool", only the exact text "true" gives true. Anything
    /// untagged goes through ParseNumber. If parsing throws, nothing is cached and the next
    /// evaluation tries again.
    /// </summary>
    private CbValue EvaluateLiteral(CbNode node) {
        if (node.CachedLiteral != null) return node.CachedLiteral;
        CbValue value;
        if (node.Extra == "null") value = CbValue.Null;
        else if (node.Extra == "bool") value = CbValue.FromBoolean(node.Text == "true");
        else if (node.Extra == "string") value = CbValue.FromString(node.Text);
        else value = ParseNumber(node.Text);
        node.CachedLiteral = value;
        return value;
    }
    /// <summary>
    /// A new list is built on every evaluation. This matters because indexed assignment mutates
    /// arrays in place: an array literal inside a loop yields a fresh array each pass.
    /// </summary>
    private CbValue EvaluateArray(CbNode node, CbScope scope) {
        List<CbValue> items = new List<CbValue>();
        for (int index = 0; index < node.Children.Count; index++) items.Add(Evaluate(node.Children[index], scope));
        return CbValue.FromArray(items);
    }
    /// <summary>
    /// Arguments are evaluated left to right before the name is resolved. For "obj.method" where
    /// obj is found in scope, obj's value becomes the first argument and ResolveInstanceCall picks
    /// the real name. A dot at position 0, or a prefix not found in scope, leaves the full dotted
    /// name for lookup. User functions shadow builtins of the same name.
    /// </summary>
    private CbValue EvaluateCall(CbNode node, CbScope scope) {
        List<CbValue> args = RentArgumentList();
        try {
            for (int index = 0; index < node.Children.Count; index++) args.Add(Evaluate(node.Children[index], scope));
            string name = node.Text;
            int dotIndex = name.IndexOf('.');
            if (dotIndex > 0) {
                CbSlot instance = scope.Find(name.Substring(0, dotIndex));
                if (instance != null) {
                    args.Insert(0, instance.Value);
                    name = ResolveInstanceCall(instance.Value, name.Substring(dotIndex + 1));
                }
            }
            CbNode function;
            if (functions.TryGetValue(name, out function)) return CallUserFunction(function, args);
            return CallBuiltin(name, args);
        } finally {
            ReleaseArgumentList(args);
        }
    }
    /// <summary>
    /// A function node's children are its parameters followed by its body as the last child. Each
    /// parameter's Text is its name and Extra its type, so a function with two parameters has three
    /// children.
    /// </summary>
    private CbValue CallUserFunction(CbNode function, List<CbValue> args) {
        int parameterCount = function.Children.Count - 1;
        if (args.Count != parameterCount) {
            throw new CbVmRuntimeException(function.Text + " expects " + parameterCount.ToString(CultureInfo.InvariantCulture) + " argument(s).");
        }
        // The new scope's parent is globals, not the caller's scope, so a function body sees only
        // its parameters and globals.
        CbScope childScope = RentScope(globals);
        try {
            for (int index = 0; index < parameterCount; index++) {
                CbNode parameter = function.Children[index];
                childScope.Values[parameter.Text] = RentSlot(parameter.Extra, ConvertForType(args[index], parameter.Extra));
            }
            try {
                ExecuteStatement(function.Children[function.Children.Count - 1], childScope);
            } catch (ReturnSignal signal) {
                return ConvertForType(signal.Value, function.Extra);
            }
            return CbValue.Null;
        } finally {
            ReleaseScope(childScope);
        }
    }
    /// <summary>
    /// Negation keeps floats as floats and sends every other kind through AsInteger. "~" flips bits
    /// inside the 256-bit unsigned range by XOR with MaxUnsigned256, so ~0 is MaxUnsigned256.
    /// </summary>
    private CbValue EvaluateUnary(CbNode node, CbScope scope) {
        CbValue value = Evaluate(node.Children[0], scope);
        if (node.Text == "!") return CbValue.FromBoolean(!Truthy(value));
        if (node.Text == "+") return value;
        if (node.Text == "-") return value.Kind == CbValueKind.Float ? FloatValue(-value.Float) : IntegerValue(-AsInteger(value));
        if (node.Text == "~") return IntegerValue(MaxUnsigned256 ^ RequireUnsigned(value));
        if (node.Text == "++" || node.Text == "--") {
            CbNode target = node.Children[0];
            // ++ and -- read the target again, add or subtract one, and assign the result.
            // AssignTarget returns the stored value, so the expression yields the new value, as a
            // prefix increment does.
            return AssignTarget(target, ApplyBinary(node.Text == "++" ? "+" : "-", Evaluate(target, scope), CbValue.FromInteger(BigInteger.One)), scope);
        }
        throw new CbVmRuntimeException("Unknown unary operator " + node.Text + ".");
    }
    /// <summary>
    /// &amp;&amp; and || short-circuit: the right side is evaluated only when the left does not
    /// decide the result. The result is always a boolean, never an operand value.
    /// </summary>
    private CbValue EvaluateBinary(CbNode node, CbScope scope) {
        if (node.Text == "&&") {
            CbValue left = Evaluate(node.Children[0], scope);
            return CbValue.FromBoolean(Truthy(left) && Truthy(Evaluate(node.Children[1], scope)));
        }
        if (node.Text == "||") {
            CbValue left = Evaluate(node.Children[0], scope);
            return CbValue.FromBoolean(Truthy(left) || Truthy(Evaluate(node.Children[1], scope)));
        }
        CbValue leftValue = Evaluate(node.Children[0], scope);
        CbValue rightValue = Evaluate(node.Children[1], scope);
        return ApplyBinary(node.Text, leftValue, rightValue);
    }
    /// <summary>
    /// The order of checks decides the meaning. Array + array concatenates into a new list, leaving
    /// both operands unchanged. If either side is a string, + formats both sides, so "a" + 1 gives
    /// "a1". Bitwise and shift operators work on unsigned integers.
    /// </summary>
    private CbValue ApplyBinary(string operation, CbValue left, CbValue right) {
        if (operation == "+" && left.Kind == CbValueKind.Array && right.Kind == CbValueKind.Array) {
            List<CbValue> combined = new List<CbValue>(left.Array);
            combined.AddRange(right.Array);
            return CbValue.FromArray(combined);
        }
        if (operation == "+" && (left.Kind == CbValueKind.String || right.Kind == CbValueKind.String)) return CbValue.FromString(Format(left) + Format(right));
        if (operation == "==" || operation == "!=") {
            bool equal = Equal(left, right);
            return CbValue.FromBoolean(operation == "==" ? equal : !equal);
        }
        if (operation == "<" || operation == ">" || operation == "<=" || operation == ">=") {
            int comparison = Compare(left, right);
            return CbValue.FromBoolean(operation == "<" ? comparison < 0 : operation == ">" ? comparison > 0 : operation == "<=" ? comparison <= 0 : comparison >= 0);
        }
        if (operation == "&") return IntegerValue(RequireUnsigned(left) & RequireUnsigned(right));
        if (operation == "|") return IntegerValue(RequireUnsigned(left) | RequireUnsigned(right));
        if (operation == "^") return IntegerValue(RequireUnsigned(left) ^ RequireUnsigned(right));
        if (operation == "<<") return IntegerValue(RequireUnsigned(left) << Shift(right));
        if (operation == ">>") return IntegerValue(RequireUnsigned(left) >> Shift(right));
        // If either side is a float, the operation uses double arithmetic. A zero divisor still
        // throws here instead of producing infinity or NaN.
        if (left.Kind == CbValueKind.Float || right.Kind == CbValueKind.Float) {
            double a = AsDouble(left), b = AsDouble(right);
            if ((operation == "/" || operation == "%") && b == 0.0) throw new CbVmRuntimeException("Division by zero.");
            return FloatValue(operation == "+" ? a + b : operation == "-" ? a - b : operation == "*" ? a * b : operation == "/" ? a / b : a % b);
        }
        // BigInteger division truncates toward zero and the remainder takes the dividend's sign.
        // For example, -7 / 2 is -3 and -7 % 2 is -1.
        BigInteger integerLeft = AsInteger(left), integerRight = AsInteger(right);
        if ((operation == "/" || operation == "%") && integerRight.IsZero) throw new CbVmRuntimeException("Division by zero.");
        if (operation == "+") return IntegerValue(integerLeft + integerRight);
        if (operation == "-") return IntegerValue(integerLeft - integerRight);
        if (operation == "*") return IntegerValue(integerLeft * integerRight);
        if (operation == "/") return IntegerValue(integerLeft / integerRight);
        if (operation == "%") return IntegerValue(integerLeft % integerRight);
        throw new CbVmRuntimeException("Unknown binary operator " + operation + ".");
    }
    /// <summary>
    /// The right side is evaluated before the target is read. For compound forms the operator is
    /// the text minus its final '=', so "+=" becomes "+", and this is cached in Extra after the
    /// first use.
    /// </summary>
    private CbValue EvaluateAssign(CbNode node, CbScope scope) {
        CbValue incoming = Evaluate(node.Children[1], scope);
        if (node.Text != "=") {
            if (string.IsNullOrEmpty(node.Extra)) node.Extra = node.Text.Substring(0, node.Text.Length - 1);
            incoming = ApplyBinary(node.Extra, Evaluate(node.Children[0], scope), incoming);
        }
        return AssignTarget(node.Children[0], incoming, scope);
    }
    /// <summary>
    /// Variables get the value converted to the slot's declared type, and the converted value is
    /// returned. Array items are stored as given and the array is changed in place, so every holder
    /// of that array sees the change. Arrays never grow: the index must be between 0 and Count - 1.
    /// </summary>
    private CbValue AssignTarget(CbNode targetNode, CbValue incoming, CbScope scope) {
        if (targetNode.Kind == CbNodeKind.Variable) {
            CbSlot slot = FindSlot(scope, targetNode);
            if (slot == null) throw new CbVmRuntimeException("Unknown variable '" + targetNode.Text + "'.");
            slot.Value = ConvertForType(incoming, slot.Type);
            return slot.Value;
        }
        if (targetNode.Kind == CbNodeKind.Index) {
            CbValue collection = Evaluate(targetNode.Children[0], scope);
            int index = ArrayIndex(Evaluate(targetNode.Children[1], scope));
            if (collection.Kind != CbValueKind.Array) throw new CbVmRuntimeException("Indexed assignment requires an array.");
            if (index < 0 || index >= collection.Array.Count) throw new CbVmRuntimeException("Array index is outside the valid range.");
            collection.Array[index] = incoming;
            return incoming;
        }
        throw new CbVmRuntimeException("Assignment target must be a variable or array item.");
    }
    private CbValue ReadVariable(CbScope scope, CbNode node) {
        CbSlot slot = FindSlot(scope, node);
        if (slot == null) throw new CbVmRuntimeException("Unknown variable '" + node.Text + "'.");
        return slot.Value;
    }
    /// <summary>
    /// Returns the slot cached on the node while its Generation still equals the one recorded at
    /// caching time and the lookup starts from the same scope, so a recursive call never reads its
    /// caller's slot; otherwise looks the name up again and re-caches. This relies on a slot's
    /// Generation changing whenever the slot is released and reused, so a stale cache falls back to
    /// scope.Find.
    /// </summary>
    private static CbSlot FindSlot(CbScope scope, CbNode node) {
        CbSlot cached = node.CachedSlot as CbSlot;
        if (cached != null && cached.Generation == node.CachedSlotGeneration && node.CachedSlotScope == scope) return cached;
        CbSlot slot = scope.Find(node.Text);
        // Only successful lookups are cached. A miss leaves the node's old cache in place, which
        // the scope and generation check rejects again on the next call.
        if (slot != null) {
            node.CachedSlot = slot;
            node.CachedSlotGeneration = slot.Generation;
            node.CachedSlotScope = scope;
        }
        return slot;
    }
    /// <summary>
    /// The index is converted before the value kind is checked, so a bad index fails before a
    /// non-indexable value does. Indexing a string returns a one-character string, so "abc"[1]
    /// gives "b".
    /// </summary>
    private CbValue ReadIndex(CbValue value, CbValue index) {
        int offset = ArrayIndex(index);
        if (value.Kind == CbValueKind.Array) {
            if (offset < 0 || offset >= value.Array.Count) throw new CbVmRuntimeException("Array index is outside the valid range.");
            return value.Array[offset];
        }
        if (value.Kind == CbValueKind.String) {
            if (offset < 0 || offset >= value.String.Length) throw new CbVmRuntimeException("String index is outside the valid range.");
            return CbValue.FromString(value.String[offset].ToString());
        }
        throw new CbVmRuntimeException("Only arrays and strings can be indexed.");
    }
}
}
